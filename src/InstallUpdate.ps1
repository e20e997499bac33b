# Update coordinator: UpdateChecker.InstallUpdateAsync copies this script to the temporary folder
# and starts it with a verified installer. It waits for VelraLin to exit, installs the MSI and
# starts VelraLin again.
param(
    [Parameter(Mandatory = $true)][string] $InstallerPath,
    [Parameter(Mandatory = $true)][string] $ApplicationPath,
    [Parameter(Mandatory = $true)][int] $ParentProcessId
)

Get-Process -Id $ParentProcessId -ErrorAction SilentlyContinue | Wait-Process
$install = Start-Process -FilePath 'msiexec.exe' -ArgumentList @('/i', "`"$InstallerPath`"", '/passive', '/norestart') -Wait -PassThru
Remove-Item -LiteralPath $InstallerPath -ErrorAction SilentlyContinue
Remove-Item -LiteralPath $PSCommandPath -ErrorAction SilentlyContinue
# 3010 means the install succeeded and a reboot is pending.
if ($install.ExitCode -in 0, 3010) {
    Start-Process -FilePath $ApplicationPath
}
exit $install.ExitCode
