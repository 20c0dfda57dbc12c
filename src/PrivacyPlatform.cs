using System;

namespace PaviseApp {
    /// <summary>Windows build and edition. Home ("Core*") editions have no policy keys.</summary>
    internal sealed class PrivacyPlatform {
        internal int Build;
        internal string Edition = "";
        internal bool Managed;
        internal bool PolicyCapable { get { return !(Edition ?? "").StartsWith("Core", StringComparison.OrdinalIgnoreCase); } }
        internal bool Enterprise { get { return (Edition ?? "").StartsWith("Enterprise", StringComparison.OrdinalIgnoreCase); } }
    }
}
