/*
 * Checks whether a WPF resource path is compiled into an assembly by listing the keys of that
 * assembly's "<name>.g" resource set. WPF keeps compiled XAML and resource files there. The single
 * shared instance remembers the key sequence for the assembly it checked last.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Threading;

namespace Evnelor.Translator.WPF
{
  public class ResourceHelper
  {
    #region Fields

    private static ResourceHelper _instance = null;
    private Assembly _assembly = null;
    private IEnumerable<object> _resourcePaths = null;
    private Assembly _resourcePathsAssembly = null;

    #endregion

    #region Properties

    public static ResourceHelper Instance
    {
      get
      {
        return _instance ?? (_instance = new ResourceHelper());
      }
    }

    #endregion

    #region Constructors

    private ResourceHelper()
    {

    }

    #endregion

    #region Methods

    public bool ResourceExists(string resourcePath)
    {
      if (_assembly == null)
        _assembly = Assembly.GetExecutingAssembly();

      return ResourceExists(_assembly, resourcePath);
    }

    public bool ResourceExists(Assembly assembly, string resourcePath)
    {
      // Paths are kept for the last assembly checked. A call with a different assembly takes
      // that assembly's list.
      if (_resourcePaths == null || _resourcePathsAssembly != assembly)
      {
        // GetResourcePaths is an iterator, so what is stored is a lazy sequence, not a list. Each
        // Contains call enumerates it again, which creates a new ResourceManager and reads the
        // resource set anew.
        _resourcePaths = GetResourcePaths(assembly);
        _resourcePathsAssembly = assembly;
      }

      // The lookup path is lowercased to match keys stored in lower case. For example,
      // "Images/Logo.png" is looked up as "images/logo.png".
      return _resourcePaths.Contains(resourcePath.ToLowerInvariant());
    }

    public IEnumerable<object> GetResourcePaths(Assembly assembly)
    {
      CultureInfo culture = Thread.CurrentThread.CurrentCulture;
      var resourceName = assembly.GetName().Name + ".g";
      var resourceManager = new ResourceManager(resourceName, assembly);

      try
      {
        // The two true arguments load the set if it is not loaded yet and fall back to the parent,
        // and finally neutral, culture when the current culture has no set of its own.
        var resourceSet = resourceManager.GetResourceSet(culture, true, true);

        foreach (DictionaryEntry resource in resourceSet)
        {
          yield return resource.Key;
        }
      }
      finally
      {
        // This runs when enumeration ends or the enumerator is disposed, which includes Contains
        // stopping early at a match.
        resourceManager.ReleaseAllResources();
      }
    }

    #endregion
  }
}
