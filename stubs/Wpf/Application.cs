// Stand-in for the two WPF members UpdateService calls, compiled only off Windows where WPF
// doesn't exist. This build embeds no WPF resources, so no resource is ever found.
namespace System.Windows
{
    public class Application
    {
        public static Resources.StreamResourceInfo? GetResourceStream(Uri uriResource) => null;
    }
}

namespace System.Windows.Resources
{
    public class StreamResourceInfo
    {
        public StreamResourceInfo(Stream stream) => Stream = stream;
        public Stream Stream { get; }
    }
}
