'GENERATED_SCRIPT_START_{2}
' Vault extension method {3} (event handler type {0}) of the vault application {2}.
Output = VaultApplications("{1}").ExecuteVaultExtensionMethod
'GENERATED_SCRIPT_END_{2}
