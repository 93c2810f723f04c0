# Library: a component's uninstall entries in both registry views of HKLM and in the loaded user hives.
$script:UninstallKey = 'Microsoft\Windows\CurrentVersion\Uninstall'
$script:Machine = 'Bu bilgisayar'

function Get-UninstallRoots {
    $roots = @(
        @{ Path = "HKLM:\SOFTWARE\$script:UninstallKey"; Account = $script:Machine },
        @{ Path = "HKLM:\SOFTWARE\WOW6432Node\$script:UninstallKey"; Account = $script:Machine })
    if (Test-Path 'Registry::HKEY_USERS') {
        foreach ($hive in Get-ChildItem 'Registry::HKEY_USERS' | Where-Object { $_.PSChildName -match '^S-1-5-21-[\d-]+$' }) {
            $roots += @{ Path = "Registry::HKEY_USERS\$($hive.PSChildName)\Software\$script:UninstallKey"; Account = $hive.PSChildName }
        }
    }
    return $roots
}

function Get-UninstallEntries($Component) {
    foreach ($root in Get-UninstallRoots) {
        if (-not (Test-Path -LiteralPath $root.Path)) { continue }
        foreach ($key in Get-ChildItem -LiteralPath $root.Path) {
            $values = Get-ItemProperty -LiteralPath $key.PSPath
            if ($values.DisplayName -and $values.DisplayName -match $Component.match) {
                [pscustomobject]@{
                    Component = $Component; Name = $values.DisplayName; Version = $values.DisplayVersion
                    Key = $key.Name; Path = $key.PSPath; Account = $root.Account
                    Uninstall = $values.UninstallString; Location = $values.InstallLocation
                }
            }
        }
    }
}

# The account name of a user hive's SID, or the SID itself when it can't be translated.
function Get-AccountName([string]$Account) {
    if ($Account -eq $script:Machine) { return $Account }
    try { return (New-Object Security.Principal.SecurityIdentifier $Account).Translate([Security.Principal.NTAccount]).Value }
    catch { return $Account }
}

# Entries under another user's hive, and applications registered more than once.
function Get-AccountProblems($Entries) {
    foreach ($entry in $Entries | Where-Object { $_.Account -ne $script:Machine -and $_.Account -ne $OriginSid }) {
        '{0}: {1} hesabına kayıtlı' -f $entry.Name, (Get-AccountName $entry.Account)
    }
    foreach ($group in $Entries | Group-Object Name | Where-Object { $_.Count -gt 1 }) {
        '{0}: {1} kez kayıtlı ({2})' -f $group.Name, $group.Count, (($group.Group | ForEach-Object { Get-AccountName $_.Account }) -join ', ')
    }
}
