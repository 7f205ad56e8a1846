# GALTEREN V2 engine, run hidden by the app (Windows PowerShell 5.1 or pwsh 7). Stdout: "@@" + one
# line of JSON is an event, other lines are plain text; exit 0 = success, a failure ends with an
# "error" event and exit 1. Settings change only through reg.exe, tasks only through schtasks.exe.
param($Cmd, $Arg, $Arg2, $Arg3)

$ErrorActionPreference = 'Stop'
$U8 = New-Object Text.UTF8Encoding $false
# Our own UTF-8 writer: the console code page would garble non-ASCII text, and the app reads UTF-8.
$Out = New-Object IO.StreamWriter([Console]::OpenStandardOutput(), $U8)
$Out.AutoFlush = $true

# The tweak catalogue: one registry value each; "applied" means the value is exactly this.
$Tweaks = @(
    @{ id = 'gamedvr'; name = 'Game DVR off'; type = 'REG_DWORD'; data = '0'
       key = 'HKCU\System\GameConfigStore'; val = 'GameDVR_Enabled' },
    @{ id = 'gamemode'; name = 'Game Mode on'; type = 'REG_DWORD'; data = '1'
       key = 'HKCU\Software\Microsoft\GameBar'; val = 'AutoGameModeEnabled' },
    @{ id = 'sysresp'; name = 'SystemResponsiveness 0'; type = 'REG_DWORD'; data = '0'
       key = 'HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile'; val = 'SystemResponsiveness' }
)

function Say($s) { $Out.WriteLine([string]$s) }
function Ev($h) { $Out.WriteLine('@@' + (ConvertTo-Json -InputObject $h -Compress -Depth 5)) }
function Fail($m) { throw [string]$m }
# Arrays are joined by hand: 5.1 unrolls one-item arrays and may wrap them as {"value":..}.
function JArr($a) { '[' + ((@(@($a) -ne $null) | ForEach-Object { ConvertTo-Json $_ -Compress -Depth 5 }) -join ',') + ']' }
function FPath($n) { Join-Path $Dir $n }
function WriteFile($n, $text) { [IO.File]::WriteAllText((FPath $n), $text, $U8) }
# Emits the items of a JSON array file (nothing when absent); callers wrap it in @().
function ReadList($n) {
    $p = FPath $n
    if (Test-Path -LiteralPath $p) { $t = [IO.File]::ReadAllText($p); if ($t.Trim()) { $x = ConvertFrom-Json $t; @($x) -ne $null } }
}
function DropFile($n) { $p = FPath $n; if (Test-Path -LiteralPath $p) { Remove-Item -LiteralPath $p -Force } }

# 5.1 (and 7 in Legacy mode) passes arguments to programs without escaping inner quotes.
$Legacy = -not (Test-Path Variable:PSNativeCommandArgumentPassing) -or "$PSNativeCommandArgumentPassing" -eq 'Legacy'
function Run($exe, [string[]]$a) {
    if ($Legacy) { $a = @($a | ForEach-Object { $s = $_ -replace '(\\*)"', '$1$1\"'; if ($s -match '\s') { $s -replace '(\\+)$', '$1$1' } else { $s } }) }
    # A missing program would leave a stale $LASTEXITCODE, so it is checked first.
    if (-not (Get-Command $exe -CommandType Application -ErrorAction SilentlyContinue)) { Fail "$exe was not found." }
    # With Stop, 5.1 turns a program's redirected stderr into a terminating error.
    $ErrorActionPreference = 'Continue'
    $lines = & $exe @a 2>&1
    $r = @{ code = $LASTEXITCODE; out = @(); err = '' }
    foreach ($l in $lines) { if ($l -is [Management.Automation.ErrorRecord]) { $r.err += "$l " } else { $r.out += "$l" } }
    $r.err = $r.err.Trim(); $r
}
function Must($exe, [string[]]$a) { $r = Run $exe $a; if ($r.code -ne 0) { Fail "$exe $($a[0..3] -join ' ') failed: $($r.err)" } }
function HasTask($tn) { (Run schtasks @('/Query', '/TN', $tn)).code -eq 0 }

# reg query prints "    NAME    TYPE    DATA"; a failing query means the value is absent.
function RegGet($key, $name) {
    $r = Run reg @('query', $key, '/v', $name)
    if ($r.code -ne 0) { return }
    foreach ($l in $r.out) {
        if ($l -match '^ {4}(.+?) {4}(REG_\w+)(?: {4}(.*))?$' -and $Matches[1] -eq $name) { return @{ type = $Matches[2]; data = "$($Matches[3])" } }
    }
}
# reg query shows DWORD/QWORD as 0x hex; they are compared and written as decimals.
function Num($type, $data) {
    if ($type -match '^REG_[DQ]WORD$' -and "$data" -match '^0x([0-9a-f]+)$') { return [string][Convert]::ToUInt64($Matches[1], 16) }
    "$data"
}
function RegSet($key, $name, $type, $data) {
    # 5.1 drops an empty argument, so empty data is left out (reg add then writes it empty).
    $d = @(); if ("$data" -ne '') { $d = '/d', (Num $type $data) }
    Must reg (@('add', $key, '/v', $name, '/t', $type) + $d + '/f')
}
function IsOn($t) { $c = RegGet $t.key $t.val; $null -ne $c -and $c.type -eq $t.type -and (Num $c.type $c.data) -eq $t.data }

function Scan { foreach ($t in $Tweaks) { Ev ([ordered]@{ t = 'item'; id = $t.id; name = $t.name; applied = [bool](IsOn $t) }) } }

function Apply($ids) {
    $list = @("$ids".Split(',') | ForEach-Object { $_.Trim().ToLowerInvariant() } | Where-Object { $_ } | Select-Object -Unique)
    if (-not $list.Count) { Fail 'apply needs tweak ids.' }
    # All ids are checked before anything changes.
    $ts = @(foreach ($id in $list) { $t = $Tweaks | Where-Object { $_.id -eq $id }; if (-not $t) { Fail "Unknown tweak: $id" }; $t })
    $bak = @(ReadList 'yedek.json'); $done = @(ReadList 'applied.json')
    foreach ($t in $ts) {
        # Only the first backup holds the original state, so a value is never backed up twice.
        if (-not ($bak | Where-Object { $_.key -eq $t.key -and $_.name -eq $t.val })) {
            $c = RegGet $t.key $t.val
            $b = [ordered]@{ id = $t.id; key = $t.key; name = $t.val; existed = $null -ne $c; type = ''; data = '' }
            if ($c) { $b.type = $c.type; $b.data = $c.data }
            $bak += $b
            WriteFile 'yedek.json' (JArr $bak)   # before the change, so a crash can still be undone
        }
        RegSet $t.key $t.val $t.type $t.data
        if ($done -notcontains $t.id) { $done += $t.id; WriteFile 'applied.json' (JArr $done) }
        Ev ([ordered]@{ t = 'step'; id = $t.id; ok = $true })
    }
}

function Undo {
    $bak = @(ReadList 'yedek.json'); $left = @()
    if (-not $bak.Count) { Say 'Nothing to restore.' }
    foreach ($b in $bak) {
        $e = [ordered]@{ t = 'step'; id = $b.id; key = $b.key; name = $b.name; ok = $true }
        try {
            if ($b.existed) { RegSet $b.key $b.name $b.type $b.data }
            elseif ($null -ne (RegGet $b.key $b.name)) { Must reg @('delete', $b.key, '/v', $b.name, '/f') }
        } catch { $left += $b; $e.ok = $false; $e.msg = $_.Exception.Message }
        Ev $e
    }
    # Values that failed stay backed up so a later undo can retry them.
    if ($left.Count) { WriteFile 'yedek.json' (JArr $left); Fail "$($left.Count) setting(s) could not be restored." }
    DropFile 'yedek.json'; DropFile 'applied.json'
}

function TrialRevert {
    # The copy lets the app offer to re-apply the same tweaks once V2 is bought.
    $p = FPath 'applied.json'
    if (Test-Path -LiteralPath $p) { Copy-Item -LiteralPath $p -Destination (FPath 'trial_applied.json') -Force }
    Undo
}

function TrialTask($when, $exe, $kind) {
    if (-not $when -or -not $exe) { Fail 'trial-task needs WHEN and EXE.' }
    if ($kind -and $kind -ne 'remind') { Fail "trial-task: unknown option $kind" }
    $inv = [Globalization.CultureInfo]::InvariantCulture
    # "o" text ends in Z or an offset; Parse gives local time, which is what schtasks takes.
    $at = [DateTime]::Parse($when, $inv, [Globalization.DateTimeStyles]::AssumeLocal)
    # schtasks takes whole minutes; rounding up keeps the task from firing before WHEN.
    $at = $at.AddTicks((600000000 - $at.Ticks % 600000000) % 600000000)
    if ($kind) { $tn = 'GALTEREN\TrialRemind'; $flag = '--trial-remind' } else { $tn = 'GALTEREN\TrialEnd'; $flag = '--trial-check' }
    Must schtasks @('/Create', '/TN', $tn, '/TR', "`"$exe`" $flag", '/SC', 'ONCE',
        '/SD', $at.ToString('MM/dd/yyyy', $inv), '/ST', $at.ToString('HH:mm', $inv), '/F')
    Ev ([ordered]@{ t = 'task'; name = $tn; at = $at.ToString('yyyy-MM-dd HH:mm', $inv) })
}

function TrialTaskRemove {
    foreach ($tn in 'GALTEREN\TrialEnd', 'GALTEREN\TrialRemind') {
        $had = HasTask $tn
        if ($had) { Must schtasks @('/Delete', '/TN', $tn, '/F') }
        Ev ([ordered]@{ t = 'task'; name = $tn; removed = $had })
    }
}

function LassoSet($v) {
    if (-not $v) { Fail 'lasso-set needs settings or off.' }
    $p = FPath 'lasso.json'; $on = $false; $rules = @()
    if ($v -ne 'off') {
        try { $cfg = ConvertFrom-Json ($U8.GetString([Convert]::FromBase64String($v))) } catch { Fail 'lasso-set: the settings are not base64 JSON.' }
        $on = $cfg.enabled -eq $true
        if ($null -ne $cfg.rules) { $rules = @($cfg.rules) }
    }
    if ($on) {
        # The helper reads priorities as ProcessPriorityClass names, so only those pass.
        $rules = @(foreach ($r in $rules) {
            $pr = 'Idle', 'BelowNormal', 'Normal', 'AboveNormal', 'High', 'RealTime' | Where-Object { $_ -eq "$($r.priority)" }
            if (-not "$($r.exe)" -or -not $pr) { Fail "lasso-set: bad rule $(ConvertTo-Json $r -Compress)" }
            [ordered]@{ exe = "$($r.exe)"; priority = $pr }
        })
        $exe = Get-ChildItem -LiteralPath $PSScriptRoot -Filter 'GALTEREN_V2*.exe' | Select-Object -First 1
        if (-not $exe) { Fail "lasso-set: no GALTEREN_V2*.exe beside the engine in $PSScriptRoot" }
    } elseif (-not $rules.Count -and (Test-Path -LiteralPath $p)) {
        # Off keeps the rules, so turning it back on needs no retyping.
        try { $old = ConvertFrom-Json ([IO.File]::ReadAllText($p)); if ($null -ne $old.rules) { $rules = @($old.rules) } } catch { }
    }
    WriteFile 'lasso.json' ('{"enabled":' + "$on".ToLowerInvariant() + ',"rules":' + (JArr $rules) + '}')
    $tn = 'GALTEREN\Lasso'
    if ($on) {
        Must schtasks @('/Create', '/TN', $tn, '/TR', "`"$($exe.FullName)`" --lasso", '/SC', 'ONLOGON', '/F')
        Must schtasks @('/Run', '/TN', $tn)
    } else {
        $null = Run schtasks @('/End', '/TN', $tn)   # not running is fine
        if (HasTask $tn) { Must schtasks @('/Delete', '/TN', $tn, '/F') }
    }
    Ev ([ordered]@{ t = 'lasso'; enabled = $on; rules = $rules.Count })
}

function Uninstall($mode) {
    if ($mode -eq 'preview') {
        # The app counts steps as settings restored, so preview emits exactly those, changing nothing.
        $bak = @(ReadList 'yedek.json')
        foreach ($b in $bak) { Ev ([ordered]@{ t = 'step'; id = $b.id; key = $b.key; name = $b.name; ok = $true; preview = $true }) }
        Say "Preview: $($bak.Count) setting(s) would be restored; nothing was changed."
        return
    }
    if ($mode) { Fail "uninstall: unknown option $mode" }
    # Every part runs even if one fails, so as much as possible is put back.
    $errs = @()
    foreach ($part in { Undo }, { TrialTaskRemove }, { LassoSet 'off' }) { try { & $part } catch { $errs += $_.Exception.Message } }
    if ($errs.Count) { Fail ($errs -join ' ') }
}

# Jobs can overlap, so one engine at a time may change the data files; exiting releases it.
function Lock {
    $until = (Get-Date).AddMinutes(2)
    while ($true) {
        try { $script:Held = [IO.File]::Open((FPath 'engine.lock'), 'OpenOrCreate', 'ReadWrite', 'None'); return }
        catch [IO.IOException] {
            # 5.1 wraps it in MethodInvocationException; only a sharing clash is worth a retry.
            if ($_.Exception.GetBaseException().GetType() -ne [IO.IOException]) { throw }
            if ((Get-Date) -gt $until) { Fail 'Another engine job is still changing settings.' }
        }
        Start-Sleep -Milliseconds 200
    }
}

function Main($c, $a1, $a2, $a3) {
    switch ("$c") {
        'scan' { Scan }
        'apply' { Lock; Apply $a1 }
        'undo' { Lock; Undo }
        'trial-revert' { Lock; TrialRevert }
        'trial-task' { TrialTask $a1 $a2 $a3 }
        'trial-task-remove' { TrialTaskRemove }
        'uninstall' { Lock; Uninstall $a1 }
        'lasso-set' { Lock; LassoSet $a1 }
        default { Fail "Unknown command: $c" }
    }
}

function Unhex($h) {
    if (-not $h) { return }
    if ($h -notmatch '^([0-9a-fA-F]{2})+$') { Fail 'Bad command line from the app.' }
    $b = New-Object byte[] ($h.Length / 2)
    for ($i = 0; $i -lt $b.Length; $i++) { $b[$i] = [Convert]::ToByte($h.Substring(2 * $i, 2), 16) }
    $U8.GetString($b)
}
# The app sends one space for an empty argument, since an empty one would be dropped.
function Arg1($x) { if ($x -eq ' ') { '' } else { $x } }

try {
    if ($Cmd -eq '__spare') {
        # A spare engine is started ahead of time and waits here for its command line.
        $line = [Console]::In.ReadLine()
        if ($null -eq $line) { exit 0 }
        $f = @($line.TrimEnd("`r").Split("`t")) + @('', '', '')
        $Cmd = Unhex $f[0]; $Arg = Unhex $f[1]; $Arg2 = Unhex $f[2]; $Arg3 = Unhex $f[3]
    }
    if (-not $env:GALTEREN_DIR) { Fail 'GALTEREN_DIR is not set.' }
    $Dir = [IO.Path]::GetFullPath($env:GALTEREN_DIR)
    if (-not (Test-Path -LiteralPath $Dir)) { $null = New-Item -ItemType Directory -Path $Dir -Force }
    # Captured so no stray pipeline output reaches stdout beside the events.
    $null = Main $Cmd (Arg1 $Arg) (Arg1 $Arg2) (Arg1 $Arg3)
} catch {
    Ev ([ordered]@{ t = 'error'; msg = $_.Exception.Message })
    exit 1
}
exit 0
