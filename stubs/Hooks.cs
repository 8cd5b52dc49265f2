// Stand-in for the start-up hooks that the program's build tooling inserted (Diagnostics2.AppConfig,
// Platform.Bootstrapper, App.CacheHost.CacheManager). Their runtime is not part of the program;
// here they do nothing.
namespace Diagnostics2
{
    static class AppConfig
    {
        public static void Reset() { }
    }
}

namespace Platform
{
    static class Bootstrapper
    {
        public static void Initialize() { }
    }
}

namespace App
{
    static class CacheHost
    {
        public static class CacheManager
        {
            public static void cab() { }
        }
    }
}
