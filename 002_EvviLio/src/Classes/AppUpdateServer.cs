/*
 * Builds HTTP requests for the app update feed through the DdsBase library. The constructor gets
 * an IDdsBase from a new DdsProvider. Both request methods pass the OverrideKey name to its
 * CreateRequest: the parameterless one targets ServerUrl, and the other uses a caller's URL,
 * falling back to ServerUrl when it is null.
 */
using System;
using System.Net;
using DdsBase.Portable;

namespace EvviLio.Classes
{
    internal class AppUpdateServer
    {
        private const string OverrideKey = "DDSAppUpdateOverride";
        private readonly IDdsBase _ddsBase;
        internal readonly Uri ServerUrl = new Uri("https://dds.updates.example/sparkle/getAppcast.php?app_string_id=win_setup_v1");
            //"url" Attribute on appcast tag. Use this if not using DDSAppUpdateOverride key.

        public AppUpdateServer()
        {
            IDdsProvider provider = new DdsProvider();
            _ddsBase = provider.GetDdsBase();
        }

        public HttpWebRequest GetHttpWebRequest()
        {
            //create the url pointing to this app
            return _ddsBase.CreateRequest(ServerUrl, OverrideKey, "");
        }

        public HttpWebRequest GetHttpWebRequest(Uri customOverrideUrl)
        {
            if (customOverrideUrl == null)
                return GetHttpWebRequest();

            return _ddsBase.CreateRequest(customOverrideUrl, OverrideKey, "");
        }
    }
}
