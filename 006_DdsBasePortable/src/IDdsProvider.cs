/*
 * Contract for getting an IDdsBase from a provider.
 */
namespace DdsBase.Portable
{
  public interface IDdsProvider
  {
    IDdsBase GetDdsBase();
  }
}
