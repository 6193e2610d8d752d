# Stand-in for Windows' app deployment cmdlets, which only Windows has. It keeps just the
# cmdlets and parameters that the installer calls, and records packages as files in one
# state folder: $env:APPX_STATE, or ~/.appx-standin.

function Get-StateFile([string] $Name)
{
    $folder = if ($env:APPX_STATE) { $env:APPX_STATE } else { Join-Path $HOME '.appx-standin' }
    New-Item -ItemType Directory -Force $folder | Out-Null
    Join-Path $folder $Name
}

function Get-ProvisionedRecord
{
    $file = Get-StateFile 'provisioned.csv'
    if (Test-Path $file) { Import-Csv $file }
}

# As Windows does it: the first 8 bytes of SHA-256 over the UTF-16LE publisher, 5 bits a character.
function Get-PublisherId([string] $Publisher)
{
    $hash = [Security.Cryptography.SHA256]::HashData([Text.Encoding]::Unicode.GetBytes($Publisher))
    $bits = (($hash[0..7] | ForEach-Object { [Convert]::ToString($_, 2).PadLeft(8, '0') }) -join '') + '0'
    -join (0..12 | ForEach-Object { '0123456789abcdefghjkmnpqrstvwxyz'[[Convert]::ToInt32($bits.Substring($_ * 5, 5), 2)] })
}

function Add-AppxProvisionedPackage
{
    param([switch] $Online, [Parameter(Mandatory)] [string] $PackagePath, [switch] $SkipLicense)

    $zip = [IO.Compression.ZipFile]::OpenRead($PackagePath)
    try
    {
        $entry = $zip.GetEntry('AppxMetadata/AppxBundleManifest.xml')
        if (-not $entry) { throw "$PackagePath holds no AppxMetadata/AppxBundleManifest.xml." }
        $reader = [IO.StreamReader]::new($entry.Open())
        try { $identity = ([xml] $reader.ReadToEnd()).DocumentElement.Identity }
        finally { $reader.Dispose() }
    }
    finally { $zip.Dispose() }

    if (-not $identity) { throw "The bundle manifest in $PackagePath has no Identity." }
    $package = [pscustomobject] @{
        DisplayName = $identity.GetAttribute('Name')
        Version = $identity.GetAttribute('Version')
        Publisher = $identity.GetAttribute('Publisher')
    }

    # Provisioning the same package again replaces its record.
    @(Get-ProvisionedRecord | Where-Object { "$_" -ne "$package" }) + $package |
        Export-Csv -Path (Get-StateFile 'provisioned.csv')
}

function Get-AppxProvisionedPackage
{
    param([switch] $Online)

    Get-ProvisionedRecord | ForEach-Object {
        [pscustomobject] @{ DisplayName = $_.DisplayName; Version = $_.Version; PublisherId = Get-PublisherId $_.Publisher }
    }
}

function Add-AppxPackage
{
    param([switch] $RegisterByFamilyName, [Parameter(Mandatory)] [string] $MainPackage)

    if (-not (Get-AppxProvisionedPackage | Where-Object { $_.DisplayName + '_' + $_.PublisherId -eq $MainPackage }))
    {
        throw "No provisioned package has the family name $MainPackage."
    }

    $file = Get-StateFile 'registered.txt'
    if (-not ((Test-Path $file) -and (Get-Content $file) -contains $MainPackage))
    {
        Add-Content -Path $file -Value $MainPackage
    }
}

Export-ModuleMember -Function Add-AppxProvisionedPackage, Get-AppxProvisionedPackage, Add-AppxPackage
