'GENERATED_SCRIPT_START_{2}
' Event handler of type {0}: hands the event to the vault application {2}.
VaultApplications("{1}").Run
'GENERATED_SCRIPT_END_{2}
