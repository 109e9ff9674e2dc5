/*
 * Keeps one process-wide configuration in static fields and builds DdsBase instances from it.
 * Initialize must run before GetDdsBase, which otherwise throws NotSupportedException;
 * Uninitialize clears the fields and brings back that state.
 */
using System;
using System.Collections.Generic;

namespace DdsBase.Portable
{
  public class DdsProvider : IDdsProvider
  {
    private static bool _initialized;

    private static IDictionary<string, string> _configuration;
    private static string _applictionName;
    private static Version _applicationVersion;
    private static Version _osVersion;

    public static void Initialize(IDictionary<string, string> configuration, string applicationName,
      Version applicationVersion, Version osVersion)
    {
      _configuration = configuration;
      _applictionName = applicationName;
      _applicationVersion = applicationVersion;
      _osVersion = osVersion;
      _initialized = true;
    }

    public static void Uninitialize()
    {
      _configuration = null;
      _applictionName = null;
      _applicationVersion = null;
      _osVersion = null;
      _initialized = false;
    }

    IDdsBase IDdsProvider.GetDdsBase()
    {
      if (!_initialized)
      {
        throw new NotSupportedException("Initialize must be called before using this library");
      }

      // Each call builds a new DdsBase from the current static values and passes along the same
      // configuration dictionary, not a copy.
      return new DdsBase(_configuration, _applictionName, _applicationVersion, _osVersion);
    }
  }
}
