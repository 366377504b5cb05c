'GENERATED_SCRIPT_START_{2}
' Anonymous vault extension method {3} (event handler type {0}) of the vault application {2}.
Output = VaultApplications("{1}").ExecuteAnonymousVaultExtensionMethod
'GENERATED_SCRIPT_END_{2}
