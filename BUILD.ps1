# Release build: embeds the SHA-256 of the approved RustDesk installer, which the program checks
# before it runs that installer, and publishes the program with the installer beside it.
$ErrorActionPreference = 'Stop'
$asset = Join-Path $PSScriptRoot 'assets\rustdesk-1.4.9-x86_64.exe'
$out = Join-Path $PSScriptRoot 'publish'
$hash = (Get-FileHash -Algorithm SHA256 -LiteralPath $asset).Hash.ToLowerInvariant()
dotnet publish (Join-Path $PSScriptRoot 'src\ELTEVEX.RemoteSupport.csproj') -c Release -r win-x64 --self-contained false "-p:ApprovedRustDeskSha256=$hash" -o $out
if ($LASTEXITCODE -ne 0) { exit $LASTEXITCODE }
New-Item -ItemType Directory -Force (Join-Path $out 'assets') | Out-Null
Copy-Item -LiteralPath $asset -Destination (Join-Path $out 'assets')
Write-Host "Published to $out (approved installer SHA-256 $hash)"
