# Stand-in for the client's update script, which ships with the client's update system.
# Succeeds when update-config.json stands beside it; otherwise fails with exit code 1.
param([string]$ClientSession, [int]$ClientProcessId)
if (Test-Path (Join-Path $PSScriptRoot 'update-config.json')) { exit 0 }
[Console]::Error.WriteLine('update-config.json is missing.')
exit 1
