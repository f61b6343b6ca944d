using System;

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    internal sealed class ModuleInitializerAttribute : Attribute { }
}

namespace torralia.Tests
{
    /// <summary>
    /// Under Mono, in the runner's own AppDomain, the first HttpUtility.HtmlEncode/HtmlDecode looks its
    /// encoder up in the web configuration, which replaces the application's: every appSettings key reads
    /// null from then on. Setting the (default) encoder first, as this assembly loads, avoids the lookup.
    /// </summary>
    internal static class WebEncoderGuard
    {
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Init()
        {
            Type encoder = Type.GetType("System.Web.Util.HttpEncoder, System.Web, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a");
            encoder.GetProperty("Current").SetValue(null, Activator.CreateInstance(encoder));
        }
    }
}
