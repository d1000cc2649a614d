<#
.SYNOPSIS
    Turns Prinotor's private vault on or off for this PC, or adds and removes vault disks.

.DESCRIPTION
    Writes the machine-wide policy Prinotor reads (RegistryPrivatePolicySource) under
    HKLM\SOFTWARE\Prinotor\PrivateVault:
        Enabled          DWORD      1 = private viewing is on
        VaultPath        String     where the main VeraCrypt volume is mounted, e.g. V:\
        PassphraseHash   String     PBKDF2-SHA256 of the vault passcode, base64
        PassphraseSalt   String     its random salt, base64
        Iterations       DWORD      PBKDF2 iterations
        AllowedUserSids  MultiString  the Windows accounts (SIDs) that may open the vault
        ExtraVaultPaths  MultiString  the vault's other disks
    Only an administrator can write there. Prinotor (VaultAdmin) runs this script elevated.

.EXAMPLE
    Set-PrivateVault.ps1 -Enable -VaultPath V:\ -AllowUser "PC\Anna"
    Set-PrivateVault.ps1 -AddVaultPath W:\
    Set-PrivateVault.ps1 -RemoveVaultPath W:\
    Set-PrivateVault.ps1 -Disable
#>
[CmdletBinding(DefaultParameterSetName = 'Enable')]
param(
    [Parameter(ParameterSetName = 'Enable', Mandatory)] [switch] $Enable,
    [Parameter(ParameterSetName = 'Enable', Mandatory)] [string] $VaultPath,
    # A SID (S-1-5-21-…) or an account name (DOMAIN\user).
    [Parameter(ParameterSetName = 'Enable', Mandatory)] [string] $AllowUser,
    [Parameter(ParameterSetName = 'Add', Mandatory)] [string] $AddVaultPath,
    [Parameter(ParameterSetName = 'Remove', Mandatory)] [string] $RemoveVaultPath,
    [Parameter(ParameterSetName = 'Disable', Mandatory)] [switch] $Disable
)

$ErrorActionPreference = 'Stop'
$Key = 'HKLM:\SOFTWARE\Prinotor\PrivateVault'
$Iterations = 600000

function Get-Paths([string] $name) {
    $value = (Get-ItemProperty -Path $Key -Name $name -ErrorAction SilentlyContinue).$name
    if ($null -eq $value) { return @() } else { return @($value) }
}

function Set-Paths([string] $name, [string[]] $paths) {
    New-ItemProperty -Path $Key -Name $name -PropertyType MultiString -Value ([string[]] $paths) -Force | Out-Null
}

function Assert-Enabled {
    if (-not (Test-Path $Key)) { throw 'There is no private vault yet. Set one up with -Enable first.' }
}

switch ($PSCmdlet.ParameterSetName) {
    'Enable' {
        $sid = if ($AllowUser -match '^S-1-') { $AllowUser }
               else { (New-Object System.Security.Principal.NTAccount($AllowUser)).Translate([System.Security.Principal.SecurityIdentifier]).Value }

        $first = Read-Host 'Choose the vault passcode' -AsSecureString
        $again = Read-Host 'Type it again' -AsSecureString
        $plain = [System.Net.NetworkCredential]::new('', $first).Password
        if ($plain -ne [System.Net.NetworkCredential]::new('', $again).Password) { throw 'The two passcodes differ. Nothing changed.' }
        if ($plain.Length -eq 0) { throw 'The passcode is empty. Nothing changed.' }

        # Only a salted, iterated hash is stored, never the passcode (PassphraseHasher.Verify checks it).
        $salt = New-Object byte[] 16
        [System.Security.Cryptography.RandomNumberGenerator]::Create().GetBytes($salt)
        $kdf = New-Object System.Security.Cryptography.Rfc2898DeriveBytes($plain, $salt, $Iterations, [System.Security.Cryptography.HashAlgorithmName]::SHA256)
        $hash = $kdf.GetBytes(32)
        $kdf.Dispose()

        if (-not (Test-Path $Key)) { New-Item -Path $Key -Force | Out-Null }
        New-ItemProperty -Path $Key -Name Enabled -PropertyType DWord -Value 1 -Force | Out-Null
        New-ItemProperty -Path $Key -Name VaultPath -PropertyType String -Value $VaultPath -Force | Out-Null
        New-ItemProperty -Path $Key -Name PassphraseHash -PropertyType String -Value ([Convert]::ToBase64String($hash)) -Force | Out-Null
        New-ItemProperty -Path $Key -Name PassphraseSalt -PropertyType String -Value ([Convert]::ToBase64String($salt)) -Force | Out-Null
        New-ItemProperty -Path $Key -Name Iterations -PropertyType DWord -Value $Iterations -Force | Out-Null
        Set-Paths AllowedUserSids @($sid)
        Set-Paths ExtraVaultPaths @(Get-Paths ExtraVaultPaths | Where-Object { $_ -ne $VaultPath })
        Write-Host "Private vault turned on at $VaultPath for $AllowUser. Restart Prinotor."
    }
    'Add' {
        Assert-Enabled
        $extra = @(Get-Paths ExtraVaultPaths)
        $main = (Get-ItemProperty -Path $Key -Name VaultPath -ErrorAction SilentlyContinue).VaultPath
        if ($AddVaultPath -ne $main -and $extra -notcontains $AddVaultPath) { Set-Paths ExtraVaultPaths ($extra + $AddVaultPath) }
        Write-Host "$AddVaultPath is a vault disk."
    }
    'Remove' {
        Assert-Enabled
        Set-Paths ExtraVaultPaths @(Get-Paths ExtraVaultPaths | Where-Object { $_ -ne $RemoveVaultPath })
        Write-Host "$RemoveVaultPath is no longer a vault disk. Its files aren't touched."
    }
    'Disable' {
        if (Test-Path $Key) { Remove-Item -Path $Key -Recurse -Force }
        Write-Host 'Private viewing is off and the vault passcode is forgotten.'
    }
}
