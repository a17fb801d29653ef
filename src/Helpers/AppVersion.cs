using System.Reflection;

namespace TalviVex.Helpers;

/// <summary>The running build's version in the form the update manifest uses, such as "1.0.0".</summary>
public static class AppVersion
{
    // The SDK appends "+commit" to the informational version; the manifest and the updater
    // script compare the bare version.
    public static string Value { get; } = typeof(AppVersion).Assembly
        .GetCustomAttribute<AssemblyInformationalVersionAttribute>()!.InformationalVersion.Split('+')[0];
}
