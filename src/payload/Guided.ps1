# Guided: a vendor's wizard runs visibly and the engine waits for it; an installer comes through GuidedUi.

# An uninstall command as file and arguments; msiexec's /I (change) becomes /X (remove).
function Split-CommandLine([string]$CommandLine) {
    if ($CommandLine -notmatch '^\s*"?([^"]+?\.exe)"?\s*(.*)$') { throw "Kaldırma komutu okunamadı: $CommandLine" }
    $file = $Matches[1]
    $arguments = $Matches[2]
    if ((Split-Path $file -Leaf) -ieq 'msiexec.exe') { $arguments = $arguments -replace '^/[Ii]', '/X' }
    return $file, $arguments
}

# Runs the wizard visibly and waits for it and for what it started: an uninstaller may hand over to a copy of itself.
function Invoke-Wizard([string]$File, [string]$Arguments, [string]$Title) {
    Send-Message 'attention' $Title
    $start = @{ FilePath = $File; PassThru = $true }
    if ($Arguments) { $start.ArgumentList = $Arguments }
    $process = Start-Process @start
    $process.WaitForExit()
    while (Get-CimInstance Win32_Process -Filter "ParentProcessId=$($process.Id)") { Start-Sleep -Seconds 2 }
    Send-Message 'running' 'Sihirbaz kapandı; sonuç denetleniyor.'
}

# The installer that the user chooses in the engine's dialog: the bundled file, one from the vendor's page, or their own.
function Get-Installer($Component) {
    $architecture = $Component.architecture
    if ($architecture -eq 'windows') { $architecture = $(if ([Environment]::Is64BitOperatingSystem) { 'x64' } else { 'x86' }) }
    $bundled = $Component.installers.$architecture
    if ($bundled) { $bundled = Join-Path $RunRoot $bundled }
    if (-not ('RenbeRix.GuidedUi' -as [type])) {
        Add-Type -Path (Join-Path $PSScriptRoot 'GuidedUi.cs') -ReferencedAssemblies System.Windows.Forms, System.Drawing
    }
    Send-Message 'attention' ('{0} kurulum dosyasını seçin.' -f $Component.name)
    $file = [RenbeRix.GuidedUi]::ChooseInstaller($Component.name, $architecture, $bundled, $Component.page)
    if (-not $file) { throw ('{0} için kurulum dosyası seçilmedi.' -f $Component.name) }
    return $file
}

# A zip is unpacked into the run folder and its setup (an .msi first, else an .exe) is run.
function Start-Installer($Component, [string]$File) {
    if ($File -like '*.zip') {
        $folder = Join-Path (Join-Path $RunRoot 'work') $Component.id
        if (Test-Path -LiteralPath $folder) { Remove-Item -LiteralPath $folder -Recurse -Force }
        Expand-Archive -LiteralPath $File -DestinationPath $folder
        $File = Get-ChildItem -LiteralPath $folder -Recurse -File | Where-Object { $_.Extension -in '.msi', '.exe' } |
            Sort-Object { $_.Extension -ne '.msi' } | Select-Object -First 1 -ExpandProperty FullName
        if (-not $File) { throw ('{0} arşivinde kurulum dosyası bulunamadı.' -f $Component.name) }
    }
    $title = '{0} kurulum sihirbazını tamamlayın.' -f $Component.name
    if ($File -like '*.msi') { Invoke-Wizard 'msiexec.exe' ('/i "{0}"' -f $File) $title } else { Invoke-Wizard $File '' $title }
}
