# Stand-in for System.Management.Automation (PowerShell hosting inside Mono), pwsh side: one session
# per runspace of the Mono process. It reads one request per line from stdin (Wire.cs: base64 XML) and
# writes one reply per line to stdout after '#CALRANEX# ', so that console output can be told apart.
# Requests run in this session's global scope through a nested pipeline, as Pipeline.Invoke runs them.
param([string] $WireSource)

# Wire.cs is compiled once per version of it and of pwsh, into the temp folder.
$hash = (Get-FileHash -InputStream ([IO.MemoryStream]::new([Text.Encoding]::UTF8.GetBytes($WireSource + $PSVersionTable.PSVersion)))).Hash
$dll = Join-Path ([IO.Path]::GetTempPath()) ('calranex-pwshhost-' + $hash.Substring(0, 16) + '.dll')
if (-not (Test-Path $dll)) {
    $tmp = $dll -replace '\.dll$', "-$PID.dll"
    Add-Type -TypeDefinition ($WireSource -replace '(?m)^    internal ', '    public ') -IgnoreWarnings -OutputAssembly $tmp
    Move-Item $tmp $dll -Force
}
Add-Type -Path $dll

$stdin = [Console]::In
$stdout = [Console]::Out
while ($null -ne ($line = $stdin.ReadLine())) {
    $request = [Calranex.PwshHost.Wire]::Unpack($line)
    if ($request.Name.LocalName -eq 'open') {
        [Calranex.PwshHost.Wire]::Preload($request, $PSHOME, $env:PSModulePath)
        $reply = [Calranex.PwshHost.Wire]::Result($null, $null, $null)
    }
    else {
        $ps = [powershell]::Create('CurrentRunspace')
        try {
            foreach ($command in [Calranex.PwshHost.Wire]::ReadCommands($request)) {
                $null = $ps.Commands.AddCommand($command)
            }
            $reply = [Calranex.PwshHost.Wire]::Result($ps.Invoke(), $ps.Streams.Error, $null)
        }
        catch {
            $fault = $_.Exception
            if ($fault -is [System.Management.Automation.MethodInvocationException] -and $fault.InnerException) {
                $fault = $fault.InnerException
            }
            $reply = [Calranex.PwshHost.Wire]::Result($null, $ps.Streams.Error, $fault)
        }
        $ps.Dispose()
    }
    $stdout.WriteLine('#CALRANEX# ' + [Calranex.PwshHost.Wire]::Pack($reply))
    $stdout.Flush()
}
