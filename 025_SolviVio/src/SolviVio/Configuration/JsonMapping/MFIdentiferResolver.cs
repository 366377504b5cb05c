/*
 * Turns an MFIdentifier into a numeric ID by resolving it against the held vault for the given
 * structure type and then reading its ID. A null vault is rejected at construction.
 */
using System;

namespace SolviVio.Configuration.JsonMapping
{
  public class MFIdentiferResolver : IMFIdentiferResolver
  {
    public MFilesAPI.Vault Vault { get; private set; }

    public MFIdentiferResolver(MFilesAPI.Vault vault)
    {
      if (vault == null)
        throw new ArgumentNullException(nameof(vault));

      this.Vault = vault;
    }

    public int Resolve(Type structureType, MFIdentifier identifer)
    {
      identifer.Resolve(Vault, structureType, false);

      return identifer.ID;
    }
  }
}
