# Stand-in for the support script rd_kabel1.ps1 on the support server. It is not signed with the
# allowed certificate, so the launcher refuses it.
param([switch]$Nanecisto)
if ($Nanecisto) { Write-Host "Nanecisto: the remote support would be installed here." }
else { Write-Host "Installing the remote support." }
