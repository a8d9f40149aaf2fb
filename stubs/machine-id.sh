#!/bin/sh
# Stand-in for the Windows machine id under Mono, which keeps HKLM in /etc/mono/registry: writes
# SOFTWARE\Microsoft\Cryptography\MachineGuid there once, when it is missing.
grep -qs 'name="MachineGuid"' /etc/mono/registry/LocalMachine/software/microsoft/cryptography/values.xml && exit 0
csharp -e 'var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Cryptography"); if (key.GetValue("MachineGuid") == null) key.SetValue("MachineGuid", Guid.NewGuid().ToString());'
