// Stand-in for Sitecore's kernel (Sitecore.Kernel): its log, its argument checks and its caches.
using System;

namespace Sitecore.Diagnostics
{
  public static class Log
  {
    /// <summary>
    /// Sitecore's writes to its log, not standard error.
    /// </summary>
    public static void Warn(string message, object owner)
    {
      Console.Error.WriteLine("WARN " + message);
    }
  }

  public static class Assert
  {
    public static void ArgumentNotNull(object argument, string argumentName)
    {
      if (argument == null)
      {
        throw new ArgumentNullException(argumentName);
      }
    }
  }
}

namespace Sitecore.Caching
{
  public static class CacheManager
  {
    // The stand-in keeps no caches: it only shows when Sitecore's would be cleared.
    public static void ClearAllCaches()
    {
      Console.Error.WriteLine("All caches were cleared.");
    }
  }
}
