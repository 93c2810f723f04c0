# The repair engine, started by the window (RepairForm.LaunchWorker) from its run folder.
# Exit codes: 0 done; 20 paused (pause.request); 21 an account action is needed (logs\hesap-islemi-gerekiyor.txt);
# 3010 cleanup done and Windows must restart; any other: failed.
param(
    [Parameter(Mandatory = $true)][string]$RunRoot,
    [Parameter(Mandatory = $true)][string]$OriginSid,
    [switch]$Inspect
)
$ErrorActionPreference = 'Stop'
[Console]::OutputEncoding = New-Object System.Text.UTF8Encoding $false
foreach ($part in 'Core.ps1', 'Library.ps1', 'Guided.ps1', 'Recovery.ps1') { . (Join-Path $PSScriptRoot $part) }
$Components = @((Get-Content -LiteralPath (Join-Path $PSScriptRoot 'paket.json') -Raw -Encoding UTF8 | ConvertFrom-Json).components)

function Get-AllEntries { foreach ($component in $Components) { Get-UninstallEntries $component } }

# Reads and reports only: no program is removed and no browser data is cleared.
function Invoke-Inspect {
    Send-Message 'step' 'Ön inceleme: kurulu bileşenler taranıyor'
    $entries = @(Get-AllEntries)
    $leftovers = @(foreach ($component in $Components) { Get-Leftovers $component })
    $caches = @(Get-ChromeCaches)
    foreach ($component in $Components) {
        $found = @($entries | Where-Object { $_.Component.id -eq $component.id })
        if (-not $found) { Send-Message 'log' ('{0}: kurulu değil.' -f $component.name) }
        foreach ($entry in $found) {
            $where = $(if ($entry.Location) { $entry.Location } else { $entry.Key })
            Send-Message 'log' ('{0}: {1} {2} · {3} · {4}' -f $component.name, $entry.Name, $entry.Version, (Get-AccountName $entry.Account), $where)
        }
    }
    foreach ($path in $leftovers) { Send-Message 'log' ('Kalıntı klasör: {0}' -f $path) }
    foreach ($problem in Get-AccountProblems $entries) { Send-Message 'log' ('Hesap işlemi gerekecek: {0}' -f $problem) }
    Send-Message 'log' ('Onarım yapılırsa: {0} kayıt rehberli kaldırılır, {1} kalıntı klasör ve {2} Chrome önbellek klasörü silinir, Windows yeniden başlatılır; ardından Java, ACS, AKİS ve Belgenet kurulur.' -f $entries.Count, $leftovers.Count, $caches.Count)
    Send-Message 'complete' 'Ön inceleme tamamlandı. Hiçbir program kaldırılmadı ve Chrome verilerine dokunulmadı.'
}

# Guided cleanup in reverse install order; the user completes each uninstaller and the engine checks its result.
function Invoke-Cleanup {
    Send-Message 'step' 'Eski bileşenler aranıyor'
    $entries = @(Get-AllEntries)
    $problems = @(Get-AccountProblems $entries)
    if ($problems) {
        $lines = @("Bu uygulamaları belirtilen hesapta kaldırın, sonra bu hesaba dönüp BAŞLAT'a basın:") + $problems
        Set-Content -LiteralPath (Join-Path $script:Logs 'hesap-islemi-gerekiyor.txt') -Encoding UTF8 -Value $lines
        Send-Message 'actionrequired' 'Bazı uygulamalar başka bir hesaba ait veya birden fazla kez kayıtlı. Ayrıntılar hesap-islemi-gerekiyor.txt dosyasında.'
        exit 21
    }
    [array]::Reverse($entries)
    $number = 0
    foreach ($entry in $entries) {
        Test-Pause
        $number++
        Save-State 'Cleanup' $entry.Component.id
        Send-Message 'step' ('{0} kaldırılıyor' -f $entry.Name)
        & reg.exe export $entry.Key (Join-Path $script:Logs ('{0}-{1}.reg' -f $entry.Component.id, $number)) /y | Out-Null
        if ($LASTEXITCODE -ne 0) { throw ('{0} kaydı yedeklenemedi.' -f $entry.Name) }
        if ($entry.Uninstall) {
            $file, $arguments = Split-CommandLine $entry.Uninstall
            Invoke-Wizard $file $arguments ('{0} kaldırma sihirbazını tamamlayın.' -f $entry.Name)
        }
        if (Test-Path -LiteralPath $entry.Path) { Invoke-Troubleshooter $entry }
        Send-Message 'log' ('✓ {0} kaldırıldı.' -f $entry.Name)
    }
    foreach ($component in $Components) {
        Test-Pause
        Save-State 'Cleanup' $component.id
        Remove-Leftovers $component
    }
    Test-Pause
    Save-State 'Cleanup' $null
    Clear-ChromeCache
    Save-State 'Install' $null
    Send-Message 'reboot' 'Temizlik tamamlandı. Windows yeniden başlatılacak; oturum açınca kurulumla devam edilecek.'
    exit 3010
}

# Install in paket.json order; each component is checked afterwards by its uninstall entry.
function Invoke-Install {
    foreach ($component in $Components) {
        Test-Pause
        if (@(Get-UninstallEntries $component).Count) { Send-Message 'log' ('✓ {0} kurulu.' -f $component.name); continue }
        Save-State 'Install' $component.id
        Send-Message 'step' ('{0} kuruluyor' -f $component.name)
        Start-Installer $component (Get-Installer $component)
        if (-not @(Get-UninstallEntries $component).Count) { throw ('{0} kurulumu doğrulanamadı; sihirbaz tamamlanmadı veya iptal edildi.' -f $component.name) }
        Send-Message 'log' ('✓ {0} kuruldu ve doğrulandı.' -f $component.name)
    }
    Save-State 'Done' $null
}

try {
    if ($Inspect) { Invoke-Inspect; exit 0 }
    Test-Pause
    $state = Get-State
    if ($state.Phase -eq 'Cleanup') { Invoke-Cleanup }
    if ($state.Phase -eq 'Install') { Invoke-Install }
    Send-Message 'complete' 'Onarım tamamlandı. Kartınızı takın ve imzalamayı deneyin.'
    exit 0
} catch {
    Send-Message 'error' ('İşlem durduruldu: {0}' -f $_.Exception.Message)
    exit 1
}
