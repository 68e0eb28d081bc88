# Stand-in for Windows' NetSecurity module (Windows Firewall), with only the cmdlets and parameters
# that src/FirewallRules.cs uses. The rules are kept as a JSON array in the file that
# NIGHTFALL_FIREWALL_STORE names, else in nightfall-firewall.json in the temp folder.

function Get-StorePath {
	if ($env:NIGHTFALL_FIREWALL_STORE) { return $env:NIGHTFALL_FIREWALL_STORE }
	return Join-Path ([IO.Path]::GetTempPath()) 'nightfall-firewall.json'
}

function Read-Store {
	$path = Get-StorePath
	if (-not (Test-Path $path)) { return @() }
	$text = Get-Content -Raw $path
	if (-not $text) { return @() }
	return @($text | ConvertFrom-Json)
}

function Save-Store($rules) {
	ConvertTo-Json -InputObject @($rules) -Depth 3 | Set-Content (Get-StorePath)
}

function New-NetFirewallRule {
	[CmdletBinding()]
	param($PolicyStore, $Name, $DisplayName, $Description, $Direction, $Action, $Protocol,
		[string[]]$RemoteAddress, $Profile, $Enabled)
	$rules = @(Read-Store)
	if ($rules | Where-Object Name -eq $Name) {
		Write-Error "Cannot create a rule named '$Name': a rule with that name already exists."
		return
	}
	$rule = [pscustomobject]@{
		Name = $Name; DisplayName = $DisplayName; Direction = $Direction; Action = $Action
		RemoteAddress = $RemoteAddress; PolicyStoreSourceType = 'Local'; PolicyStoreSource = $PolicyStore
	}
	Save-Store ($rules + $rule)
	$rule
}

# PersistentStore holds the local rules only; ActiveStore also holds those that Group Policy sets.
function Get-NetFirewallRule {
	[CmdletBinding()]
	param($PolicyStore, [switch]$TracePolicyStore)
	Read-Store | Where-Object { $PolicyStore -ne 'PersistentStore' -or $_.PolicyStoreSourceType -eq 'Local' }
}

function Remove-NetFirewallRule {
	[CmdletBinding(SupportsShouldProcess)]
	param($InputObject, $PolicyStore, $Name)
	if ($InputObject) { $Name = $InputObject.Name }
	$rules = @(Read-Store)
	$found = @($rules | Where-Object Name -eq $Name)
	if ($found.Count -eq 0) { Write-Error "No firewall rule named '$Name' was found."; return }
	$policy = $found | Where-Object PolicyStoreSourceType -eq 'GroupPolicy' | Select-Object -First 1
	if ($policy) {
		Write-Error "The rule '$Name' is set by Group Policy ($($policy.PolicyStoreSource)) and cannot be removed."
		return
	}
	if ($PSCmdlet.ShouldProcess($Name)) { Save-Store @($rules | Where-Object Name -ne $Name) }
}

Export-ModuleMember -Function New-NetFirewallRule, Get-NetFirewallRule, Remove-NetFirewallRule
