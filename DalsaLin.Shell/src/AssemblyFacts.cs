using System.Reflection;

namespace DalsaLin.Shell;

/// <summary>Facts about this build of the shell, gathered from the assembly it runs as.</summary>
internal static class AssemblyFacts
{
	/// <summary>Its four-part assembly version.</summary>
	public static Version Version { get; } = typeof(AssemblyFacts).Assembly.GetName().Version ?? new(1, 0);

	/// <summary>Its informational version, which may be absent and so is <see langword="null"/>.</summary>
	public static string? Informational { get; } = typeof(AssemblyFacts).Assembly
		.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
}
