/*
 * Link type names; GetSupportUrl makes the type the first label of the link's host.
 */
namespace DdsBase.Portable
{
  public static class UrlList
  {
    public const string Support = "support";
    public const string Terms = "terms";
    public const string RightNow = "rightnow";
    public const string Register = "register";
  }
}
