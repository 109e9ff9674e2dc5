/*
 * Sorts GIF blocks into four kinds and is visible only inside this assembly.
 */
namespace EvviLio.WpfAnimatedGif.Decoding
{
	internal enum GifBlockKind
	{
		Control,
		GraphicRendering,
		SpecialPurpose,
		Other
	}
}
