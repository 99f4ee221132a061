# PrinoRel installation: copies the program files beside this script into the install folder,
# $env:ProgramFiles\PrinoRel, or the folder named in PRINOREL_INSTALL_DIR where that is set.
$ErrorActionPreference = 'Stop'
try {
    if ($env:PRINOREL_INSTALL_DIR) { $target = $env:PRINOREL_INSTALL_DIR }
    else { $target = Join-Path $env:ProgramFiles 'PrinoRel' }
    New-Item -ItemType Directory -Force -Path $target | Out-Null
    Get-ChildItem -LiteralPath $PSScriptRoot | Where-Object { $_.Name -ne 'Installieren.ps1' } | Copy-Item -Destination $target -Recurse -Force
    exit 0
}
catch {
    Write-Host ('Die PrinoRel-Installation ist fehlgeschlagen: ' + $_.Exception.Message)
    exit 1
}
