# Core: the messages to the window, the log, the state file and the pause check.
$script:Prefix = '@@ALRINIA@@'
$script:Logs = Join-Path $RunRoot 'logs'
$script:LogFile = Join-Path $script:Logs 'onarim.log'
$script:StateFile = Join-Path $RunRoot 'durum.json'
$null = New-Item -ItemType Directory -Force -Path $script:Logs

# One line a message: the prefix and compact JSON; every message also goes to onarim.log.
function Send-Message([string]$Kind, [string]$Message) {
    $json = [ordered]@{ kind = $Kind; message = $Message } | ConvertTo-Json -Compress
    [Console]::Out.WriteLine($script:Prefix + $json)
    [Console]::Out.Flush()
    Add-Content -LiteralPath $script:LogFile -Encoding UTF8 -Value ('{0:yyyy-MM-dd HH:mm:ss}  {1,-14} {2}' -f (Get-Date), $Kind, $Message)
}

function Get-State {
    if (Test-Path -LiteralPath $script:StateFile) {
        return Get-Content -LiteralPath $script:StateFile -Raw -Encoding UTF8 | ConvertFrom-Json
    }
    return [pscustomobject]@{ Schema = 2; Phase = 'Cleanup'; PendingAction = $null }
}

function Save-State([string]$Phase, [string]$PendingAction) {
    $state = [ordered]@{ Schema = 2; Phase = $Phase; PendingAction = $(if ($PendingAction) { $PendingAction } else { $null }) }
    Set-Content -LiteralPath $script:StateFile -Encoding UTF8 -Value ($state | ConvertTo-Json -Compress)
}

# Called between steps, never inside one: the window asks for a pause with pause.request.
function Test-Pause {
    if (Test-Path -LiteralPath (Join-Path $RunRoot 'pause.request')) {
        Send-Message 'paused' 'Onarım duraklatıldı. BAŞLAT ile kaldığı yerden sürdürebilirsiniz.'
        exit 20
    }
}
