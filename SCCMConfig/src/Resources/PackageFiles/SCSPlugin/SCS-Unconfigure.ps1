# Unconfigures one solution (-Component, its GUID) through the Solutions Framework.
param([Parameter(Mandatory=$true)][string]$Component)
$log = Join-Path $PSScriptRoot "SCS-Unconfigure.log"
$manager = Join-Path $env:ProgramFiles "Intel\Solutions Framework\HostSolutionManager.exe"
& $manager Unconfigure $Component *>> $log
exit $LASTEXITCODE
