/*
 * These tests call FirewallRules' static Apply, ApplyMany and RemoveAll, then read the JSON store
 * the stubs write and check what it holds. The static constructor runs once and puts the stubs
 * ahead of the real tools on PATH. Each test instance then points the store variable at its own
 * temp file, and Dispose deletes that file.
 */
using System.Text.Json;

namespace Nightfall.Tests;

// Runs FirewallRules against stubs/powershell.exe and stubs/NetSecurity, which keep the rules in
// the file that NIGHTFALL_FIREWALL_STORE names. The tests share PATH and that variable, so they
// stay in this one class, whose tests xunit runs one after another.
public class FirewallRulesTests : IDisposable {
	/// <summary>
	/// A new Guid per test instance means each test starts with no store file.
	/// </summary>
	readonly string store = Path.Combine(Path.GetTempPath(), $"nightfall-store-{Guid.NewGuid():N}.json");

	static FirewallRulesTests() {
		var dir = new DirectoryInfo(AppContext.BaseDirectory);
		while (!File.Exists(Path.Combine(dir.FullName, "stubs", "powershell.exe"))) dir = dir.Parent!;
		// Prepending matters because PATH is searched in order, so the stub powershell.exe is
		// found first.
		Environment.SetEnvironmentVariable("PATH", Path.Combine(dir.FullName, "stubs") +
			Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
	}

	public FirewallRulesTests() => Environment.SetEnvironmentVariable("NIGHTFALL_FIREWALL_STORE", store);

	public void Dispose() => File.Delete(store);

	/// <summary>
	/// A store file that does not exist yet counts as holding no rules.
	/// </summary>
	List<JsonElement> Rules() => File.Exists(store)
		? JsonDocument.Parse(File.ReadAllText(store)).RootElement.EnumerateArray().ToList() : [];

	/// <summary>
	/// Sorting makes the comparisons independent of the order the store keeps.
	/// </summary>
	List<string> RuleNames() => Rules().Select(r => r.GetProperty("Name").GetString()!).Order().ToList();

	[Fact]
	public void RocketLeagueBlockLeavesOneOutboundRuleWithTheAddresses() {
		// Succeeds even on an empty store.
		Assert.True(FirewallRules.RemoveAll("Nightfall-Temp-RL-"));
		FirewallRules.Apply("Nightfall-Temp-RL-ME6", ["192.0.2.7", "198.51.100.0/24"]);

		var rule = Assert.Single(Rules());
		Assert.Equal("Nightfall-Temp-RL-ME6", rule.GetProperty("Name").GetString());
		Assert.Equal("Outbound", rule.GetProperty("Direction").GetString());
		Assert.Equal("Block", rule.GetProperty("Action").GetString());
		Assert.Equal(["192.0.2.7", "198.51.100.0/24"],
			rule.GetProperty("RemoteAddress").EnumerateArray().Select(a => a.GetString()));
	}

	[Fact]
	public void OverwatchBlocksSkipARegionWithNoAddressesAndKeepQuotes() {
		FirewallRules.ApplyMany([
			("Nightfall-Temp-OW-Netherlands", ["192.0.2.10"]),
			("Nightfall-Temp-OW-Empty", []),
			("Nightfall-Temp-OW-O'Brien", ["203.0.113.0/24"])]);

		Assert.Equal(["Nightfall-Temp-OW-Netherlands", "Nightfall-Temp-OW-O'Brien"], RuleNames());
	}

	[Fact]
	public void RemoveAllRemovesOnlyTheRulesUnderItsPrefix() {
		FirewallRules.Apply("Nightfall-Temp-RL-ME6", ["192.0.2.7"]);
		FirewallRules.ApplyMany([("Nightfall-Temp-OW-1", ["192.0.2.20"]), ("Nightfall-Temp-OW-2", ["192.0.2.21"])]);

		Assert.True(FirewallRules.RemoveAll("Nightfall-Temp-RL-"));
		Assert.Equal(["Nightfall-Temp-OW-1", "Nightfall-Temp-OW-2"], RuleNames());

		Assert.True(FirewallRules.RemoveAll("Nightfall-Temp-"));
		Assert.Empty(Rules());
		Assert.Equal("", FirewallRules.LastError);
	}

	[Fact]
	public void ApplyOfANameAlreadyHeldThrowsTheHostsMessage() {
		FirewallRules.Apply("Nightfall-Temp-RL-ME6", ["192.0.2.7"]);

		var e = Assert.Throws<InvalidOperationException>(() =>
			FirewallRules.Apply("Nightfall-Temp-RL-ME6", ["192.0.2.8"]));
		Assert.Contains("already exists", e.Message);
	}

	[Fact]
	public void RemoveAllFailsAndNamesARuleThatGroupPolicySets() {
		// Seeds a rule that Group Policy owns, which RemoveAll cannot delete.
		File.WriteAllText(store, """
			[{"Name":"Nightfall-Temp-GPO","DisplayName":"Nightfall-Temp-GPO","Direction":"Outbound",
			"Action":"Block","RemoteAddress":["192.0.2.30"],"PolicyStoreSourceType":"GroupPolicy",
			"PolicyStoreSource":"example.test\\Firewall"}]
			""");

		// RemoveAll reports failure with false and puts the rule name in LastError.
		Assert.False(FirewallRules.RemoveAll("Nightfall-Temp-"));
		Assert.Contains("Nightfall-Temp-GPO", FirewallRules.LastError);
	}
}
