'GENERATED_SCRIPT_START_{1}
' Hands the call to the vault application {2}.
VaultApplications("{0}").GetPropertyAutomaticNumber
'GENERATED_SCRIPT_END_{2}
