# Recovery: Microsoft's Program Install and Uninstall troubleshooter when an uninstaller leaves its entry,
# a component's leftover folders and the origin user's Chrome cache.

function Invoke-Troubleshooter($Entry) {
    $cab = Join-Path (Join-Path $RunRoot 'support') 'MicrosoftProgram_Install_and_Uninstall.diagcab'
    Send-Message 'log' ('{0} kaydı duruyor; Microsoft sorun gidericisi açılıyor. "Kaldırma" seçeneğinde {0} uygulamasını seçin.' -f $Entry.Name)
    Invoke-Wizard (Join-Path $env:SystemRoot 'System32\msdt.exe') ('/cab "{0}"' -f $cab) ('Sorun gidericide {0} kaldırmayı tamamlayın.' -f $Entry.Name)
    if (Test-Path -LiteralPath $Entry.Path) { throw ('{0} kaldırılamadı; kaldırma kaydı hâlâ duruyor.' -f $Entry.Name) }
}

function Get-Leftovers($Component) {
    foreach ($folder in $Component.folders) {
        $path = [Environment]::ExpandEnvironmentVariables($folder)
        if ($path -notmatch '%' -and (Test-Path -LiteralPath $path)) { $path }
    }
}

function Remove-Leftovers($Component) {
    foreach ($path in Get-Leftovers $Component) {
        Send-Message 'log' ('Kalıntı klasör siliniyor: {0}' -f $path)
        Remove-Item -LiteralPath $path -Recurse -Force
    }
}

# Only the cache folders of the origin user's Chrome profiles: passwords, bookmarks and extensions stay.
function Get-ChromeCaches {
    $profileList = "HKLM:\SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList\$OriginSid"
    if (-not (Test-Path -LiteralPath $profileList)) { return }
    $userData = Join-Path (Get-ItemProperty -LiteralPath $profileList).ProfileImagePath 'AppData\Local\Google\Chrome\User Data'
    if (-not (Test-Path -LiteralPath $userData)) { return }
    foreach ($profile in Get-ChildItem -LiteralPath $userData -Directory | Where-Object { $_.Name -eq 'Default' -or $_.Name -like 'Profile *' }) {
        foreach ($cache in 'Cache', 'Code Cache', 'GPUCache') {
            $path = Join-Path $profile.FullName $cache
            if (Test-Path -LiteralPath $path) { $path }
        }
    }
}

function Clear-ChromeCache {
    $session = (Get-Process -Id $PID).SessionId
    if (Get-Process chrome -ErrorAction SilentlyContinue | Where-Object { $_.SessionId -eq $session }) {
        Send-Message 'attention' 'Chrome önbelleği temizlenecek: Chrome pencerelerini kapatın.'
        while (Get-Process chrome -ErrorAction SilentlyContinue | Where-Object { $_.SessionId -eq $session }) { Start-Sleep -Seconds 2 }
    }
    foreach ($path in Get-ChromeCaches) { Remove-Item -LiteralPath $path -Recurse -Force }
    Send-Message 'log' '✓ Chrome önbelleği temizlendi; şifreler, yer imleri ve uzantılar korundu.'
}
