# Installs rclone for the current user: takes rclone's official Windows zip (or a local zip given
# by -ArchivePath), extracts it and copies rclone.exe into -Destination. Windows PowerShell 5.1 and
# PowerShell 7. Exit code 0 on success; otherwise the error is printed and the code is 1.
param(
 [Parameter(Mandatory=$true)][string]$Destination,
 [string]$ArchivePath
)
$ErrorActionPreference='Stop'
$work=Join-Path ([IO.Path]::GetTempPath()) ('PelreRia-rclone-'+[Guid]::NewGuid().ToString('N'))
try {
 New-Item -ItemType Directory -Force -Path $work | Out-Null
 if(-not $ArchivePath){
  $ArchivePath=Join-Path $work 'rclone.zip'
  [Net.ServicePointManager]::SecurityProtocol=[Net.ServicePointManager]::SecurityProtocol -bor [Net.SecurityProtocolType]::Tls12
  Invoke-WebRequest -UseBasicParsing -Uri 'https://downloads.rclone.org/rclone-current-windows-amd64.zip' -OutFile $ArchivePath
 }
 Add-Type -AssemblyName System.IO.Compression.FileSystem
 $extracted=Join-Path $work 'extracted'
 [IO.Compression.ZipFile]::ExtractToDirectory($ArchivePath,$extracted)
 $exe=Get-ChildItem -LiteralPath $extracted -Recurse -File -Filter 'rclone.exe' | Select-Object -First 1
 if(-not $exe){throw 'rclone.exe not found in the archive'}
 New-Item -ItemType Directory -Force -Path $Destination | Out-Null
 Copy-Item -LiteralPath $exe.FullName -Destination (Join-Path $Destination 'rclone.exe') -Force
 Write-Output 'RCLONE_INSTALLED'
 exit 0
} catch {
 Write-Output ('INSTALL_ERROR: '+$_.Exception.Message)
 exit 1
} finally {
 Remove-Item -LiteralPath $work -Recurse -Force -ErrorAction SilentlyContinue
}
