# Discovers one solution (-Component, its GUID) through the Solutions Framework; given -Publish
# (an RCS address), it also sends the result there.
param([Parameter(Mandatory=$true)][string]$Component, [string]$Publish)
$log = Join-Path $PSScriptRoot "SCS-SolutionDiscovery.log"
$manager = Join-Path $env:ProgramFiles "Intel\Solutions Framework\HostSolutionManager.exe"
if ($Publish) {
    & $manager Discover $Component /RCSaddress $Publish *>> $log
} else {
    & $manager Discover $Component *>> $log
}
exit $LASTEXITCODE
