using System.Diagnostics;

namespace TalviVex.Helpers;

/// <summary>Whether Windows Firewall is on for the current profile, or why that could not be told.</summary>
public class FirewallStatus
{
    public bool? Enabled { get; set; }
    public string? Error { get; set; }
}

public static class FirewallCheck
{
    /// <summary>Asks netsh; a failure to ask becomes Error.</summary>
    public static FirewallStatus Check()
    {
        try
        {
            var startInfo = new ProcessStartInfo("netsh", "advfirewall show currentprofile state")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using var process = Process.Start(startInfo) ?? throw new InvalidOperationException("Could not start netsh");
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();

            // netsh prints a line such as "State                                 ON".
            var state = output.Split('\n').Select(l => l.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries))
                .FirstOrDefault(words => words.Length == 2 && words[0] == "State");
            if (process.ExitCode != 0 || state is null)
                return new FirewallStatus { Error = $"netsh did not report the firewall state: {output.Trim()}" };
            return new FirewallStatus { Enabled = state[1].Equals("ON", StringComparison.OrdinalIgnoreCase) };
        }
        catch (Exception ex)
        {
            return new FirewallStatus { Error = ex.Message };
        }
    }
}
