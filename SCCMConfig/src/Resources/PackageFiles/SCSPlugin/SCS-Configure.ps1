# Configures one solution (-Component, its GUID) through the Solutions Framework, with the profile
# this package carries or, given -RCS, with the RCS profile named by -ProfileName.
param([Parameter(Mandatory=$true)][string]$Component, [string]$RCS, [string]$ProfileName)
$log = Join-Path $PSScriptRoot "SCS-Configure.log"
$manager = Join-Path $env:ProgramFiles "Intel\Solutions Framework\HostSolutionManager.exe"
if ($RCS) {
    & $manager Configure $Component /RCSaddress $RCS /ProfileName $ProfileName *>> $log
} else {
    $file = Join-Path $env:TEMP "$Component.xml"
    Set-Content -Path $file -Value $ProfileXML
    & $manager Configure $Component /ProfileFile $file *>> $log
    Remove-Item $file
}
exit $LASTEXITCODE
