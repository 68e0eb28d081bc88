/*
 * Creates and removes outbound block rules in Windows Firewall by building PowerShell scripts and
 * running them in a hidden powershell.exe process. ApplyMany turns each named IP list into one
 * New-NetFirewallRule command and runs them all as a single script. RemoveAll first deletes
 * prefix-matching rules through the COM firewall policy, then runs a script that cleans both
 * stores and fails if any match remains. RunPowerShell turns a non-zero exit into an exception
 * carrying the script's error text.
 */
namespace Nightfall;

static class FirewallRules {
	/// <summary>
	/// Only RemoveAll sets this, and it clears it on entry; ApplyMany reports failure by throwing
	/// instead.
	/// </summary>
	public static string LastError { get; private set; } = "";

	public static void Apply(string name, List<string> ips) =>
		ApplyMany([(name, ips)]);

	public static void ApplyMany(List<(string Name, List<string> Ips)> rules) {
		var scripts = new List<string>();
		foreach (var (name, ips) in rules) {
			// Empty lists are skipped, so if every list is empty no script runs and nothing is
			// thrown.
			if (ips.Count == 0) continue;
			// Doubling single quotes keeps the value inside a PowerShell single-quoted literal,
			// e.g. O'Neil becomes 'O''Neil'.
			string displayName = name.Replace("'", "''");
			string remote = string.Join(",", ips.Select(ip => "'" + ip.Replace("'", "''") + "'"));
			scripts.Add(
				"New-NetFirewallRule " +
				"-PolicyStore PersistentStore " +
				$"-Name '{displayName}' " +
				$"-DisplayName '{displayName}' " +
				"-Description 'Temporary Nightfall server block' " +
				"-Direction Outbound " +
				"-Action Block " +
				"-Protocol Any " +
				$"-RemoteAddress @({remote}) " +
				"-Profile Any " +
				"-Enabled True " +
				"-ErrorAction Stop | Out-Null");
		}
		// The whole batch runs in one process; with Stop set, the first failing rule ends the
		// script and later rules are not created.
		if (scripts.Count > 0 && !RunPowerShell(
			"$ErrorActionPreference='Stop'; " + string.Join("; ", scripts)))
			throw new InvalidOperationException("Windows could not create the Nightfall firewall rule.");
	}

	static bool RemoveComRules(string prefix) {
		try {
			var policyType = Type.GetTypeFromProgID("HNetCfg.FwPolicy2");
			dynamic policy = Activator.CreateInstance(policyType!);
			var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			foreach (dynamic rule in (System.Collections.IEnumerable)policy.Rules) {
				string name = (string)rule.Name;
				if (name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) names.Add(name);
			}
			// Remove deletes by name and several rules can share one, so each name is removed
			// repeatedly, up to 64 times, until no rule with it is found.
			foreach (string name in names)
				for (int i = 0; i < 64; i++) {
					bool found = false;
					foreach (dynamic rule in (System.Collections.IEnumerable)policy.Rules)
						if (StringComparer.OrdinalIgnoreCase.Equals((string)rule.Name, name)) {
							found = true;
							break;
						}
					if (!found) break;
					try { policy.Rules.Remove(name); } catch { return false; }
				}
			// A final scan returns false if any prefix match survived.
			foreach (dynamic rule in (System.Collections.IEnumerable)policy.Rules)
				if (((string)rule.Name).StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
					return false;
			return true;
		} catch {
			return false;
		}
	}

	public static bool RemoveAll(string prefix) {
		LastError = "";
		try {
			// The COM result is ignored; the PowerShell script below decides the return value.
			RemoveComRules(prefix);
			string escapedPrefix = prefix.Replace("'", "''");
			// Rules seen in the active store are removed first, then persistent ones by name, with
			// per-rule errors swallowed; any survivors are written to stderr with exit 2, which
			// becomes an exception caught below.
			return RunPowerShell(
				"$ErrorActionPreference='Stop'; " +
				$"$prefix='{escapedPrefix}'; " +
				"$matches=@(Get-NetFirewallRule -PolicyStore ActiveStore -TracePolicyStore | Where-Object { $_.DisplayName -like ($prefix+'*') -or $_.Name -like ($prefix+'*') }); " +
				"foreach($rule in $matches){ try { Remove-NetFirewallRule -InputObject $rule -Confirm:$false -ErrorAction Stop } catch { } }; " +
				"$local=@(Get-NetFirewallRule -PolicyStore PersistentStore | Where-Object { $_.DisplayName -like ($prefix+'*') -or $_.Name -like ($prefix+'*') }); " +
				"$names=@($local | Select-Object -ExpandProperty Name -Unique); " +
				"foreach($n in $names){ try { Remove-NetFirewallRule -PolicyStore PersistentStore -Name $n -Confirm:$false -ErrorAction Stop } catch { } }; " +
				"$left=@(Get-NetFirewallRule -PolicyStore ActiveStore -TracePolicyStore | Where-Object { $_.DisplayName -like ($prefix+'*') -or $_.Name -like ($prefix+'*') }); " +
				"if($left.Count -gt 0){ $left | Select-Object DisplayName,Name,PolicyStoreSourceType,PolicyStoreSource | Format-Table -AutoSize | Out-String | Write-Error; exit 2 }");
		} catch (Exception e) {
			LastError = e.Message;
			return false;
		}
	}

	static bool RunPowerShell(string script) {
		var path = Path.Combine(Path.GetTempPath(), $"Nightfall-{Guid.NewGuid():N}.ps1");
		try {
			// The wrapper sends any terminating error's message to stderr and exits 1; the BOM
			// makes Windows PowerShell read the file as UTF-8.
			File.WriteAllText(path, "$ErrorActionPreference='Stop'; try { " + script +
				" } catch { [Console]::Error.WriteLine($_.Exception.Message); exit 1 }",
				new System.Text.UTF8Encoding(true));
			var psi = new System.Diagnostics.ProcessStartInfo {
				FileName = "powershell.exe",
				UseShellExecute = false,
				CreateNoWindow = true,
				RedirectStandardOutput = true,
				RedirectStandardError = true
			};
			foreach (string a in new[] { "-NoProfile", "-NonInteractive", "-ExecutionPolicy",
				"Bypass", "-File", path })
				psi.ArgumentList.Add(a);
			using var p = new System.Diagnostics.Process { StartInfo = psi };
			if (!p.Start()) throw new InvalidOperationException(
				"Could not start Windows Firewall operation.");
			// Both streams are drained before waiting so a full pipe cannot stall the child.
			var output = p.StandardOutput.ReadToEndAsync();
			var error = p.StandardError.ReadToEndAsync();
			if (!p.WaitForExit(60000)) {
				p.Kill(true);
				throw new TimeoutException("Windows Firewall did not finish within 60 seconds.");
			}
			Task.WaitAll(output, error);
			if (p.ExitCode == 0) return true;
			// Error text prefers stderr, then stdout, then the bare exit code.
			string text = error.Result.Trim();
			if (string.IsNullOrWhiteSpace(text)) text = output.Result.Trim();
			throw new InvalidOperationException(string.IsNullOrWhiteSpace(text)
				? $"Windows Firewall returned error {p.ExitCode}." : text);
		} finally {
			// The temp script is deleted on every path, and a failed delete is ignored.
			try { File.Delete(path); } catch { }
		}
	}
}
