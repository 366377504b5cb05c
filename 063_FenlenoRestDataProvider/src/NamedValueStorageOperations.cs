/*
 * Extension methods on a vault that read, write and remove string values in named value storage
 * for a namespace and value type, with machine settings as the default type. Each operation has a
 * throwing form, which wraps failures in NamedValueStorageException, and a Try form, which calls
 * it, catches every exception and returns success as a bool. The generic TryGetValueFromNVS adds
 * JSON deserialization on top of the string getter.
 */
using MFilesAPI;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using Fenleno.RestDataProvider.Exceptions;

namespace Fenleno.RestDataProvider
{
  public static class NamedValueStorageOperations
  {
    /// <summary>
    /// This is the only Try form that passes the exception out, through error; on success error is
    /// null.
    /// </summary>
    public static bool TryRemoveValueFromNVS(this Vault vault, string key, out Exception error, string @namespace = null, MFNamedValueType namedValueType = MFNamedValueType.MFValueSettingMachine)
    {
      try
      {
        error = null;
        vault.RemoveValueFromNVS(key, @namespace, namedValueType);
      }
      catch (Exception ex)
      {
        error = ex;
        return false;
      }
      
      return true;
    }
    public static void RemoveValueFromNVS(this Vault vault, string key, string @namespace, MFNamedValueType namedValueType = MFNamedValueType.MFValueSettingMachine)
    {
      try
      {
        // A null vault or storage object makes settings null, so nothing is removed and no error
        // is raised.
        var settings = vault?.NamedValueStorageOperations?.GetNamedValues(namedValueType, @namespace);
        // A key that is not present is left alone and the call returns normally.
        if (settings?.Contains(key) == true)
          vault?.NamedValueStorageOperations?.RemoveNamedValues(namedValueType, @namespace, new StringsClass { { -1, key } });
      }
      catch(Exception ex)
      {
        throw new NamedValueStorageException($"Error removing key '{key}' from named value storage.", ex);
      }
    }
    
    /// <summary>
    /// Returns false with value as default(T) when the read fails or the text is not valid JSON for
    /// T. A missing key reads as null, and deserializing null throws, so it also gives false.
    /// </summary>
    public static bool TryGetValueFromNVS<T>(this Vault vault, string key, out T value, string @namespace = null, MFNamedValueType namedValueType = MFNamedValueType.MFValueSettingMachine)
    {
     
      value = default(T);
      if (!vault.TryGetValueFromNVS(key, out var jsonString, @namespace, namedValueType))
      {
        return false;
      }

      try
      {
        value = JsonConvert.DeserializeObject<T>(jsonString);
      }
      catch (Exception)
      {
        return false;
      }

      return true;
    }

    /// <summary>
    /// Returns true even for a missing key, with value null, because GetValueFromNVS reports
    /// absence as null instead of throwing.
    /// </summary>
    public static bool TryGetValueFromNVS(this Vault vault, string key, out string value, string @namespace = null, MFNamedValueType namedValueType = MFNamedValueType.MFValueSettingMachine)
    {
      try
      {
        value = vault.GetValueFromNVS(key, @namespace, namedValueType);
        return true;
      }
      catch (Exception)
      {
        value = null;
        return false;
      }
    }
    public static string GetValueFromNVS(this Vault vault, string key, string @namespace, MFNamedValueType namedValueType = MFNamedValueType.MFValueSettingMachine)
    {
      try
      {
        var settings = vault?.NamedValueStorageOperations?.GetNamedValues(namedValueType, @namespace);
        string value = null;
        // A missing key and a stored value that is not a string both give null.
        if (settings?.Contains(key) == true)
          value = settings[key] as string;
        
        return value;
      }
      catch (NamedValueStorageException)
      {
        throw;
      }
      catch (Exception ex)
      {
        throw new NamedValueStorageException($"Error getting key '{key}' from named value storage.", ex);
      }
    }

    public static bool TryGetValuesFromNVS(this Vault vault, string @namespace, out IEnumerable<KeyValuePair<string, string>> result, MFNamedValueType namedValueType = MFNamedValueType.MFValueSettingMachine)
    {
      try
      {
        result = vault.GetValuesFromNVS(@namespace, namedValueType);
        return true;
      }
      catch (Exception)
      {
        result = null;
        return false;
      }
    }
    public static IEnumerable<KeyValuePair<string,string>> GetValuesFromNVS(this Vault vault, string @namespace, MFNamedValueType namedValueType = MFNamedValueType.MFValueSettingMachine)
    {
      try
      {
        var namedValues = new List<KeyValuePair<string, string>> { };
        var settings = vault?.NamedValueStorageOperations?.GetNamedValues(namedValueType, @namespace);
        // A null vault or storage object gives an empty list, not an error.
        if (settings == null)
          return namedValues;
   
        var names = settings?.Names ?? new StringsClass();
        foreach (var name in names)
        {
          // Names that are not strings are skipped; a value that is not a string is listed as null
          // under its name.
          if (!(name is string strName))
            continue;
          
          namedValues.Add(new KeyValuePair<string, string>(strName, settings[strName] as string));
        }

        return namedValues;
      }
      catch(Exception ex)
      {
        throw new NamedValueStorageException($"Error getting values from named value storage.", ex);
      }
      
    }

    /// <summary>
    /// The exception is swallowed, so callers learn only that the write failed.
    /// </summary>
    public static bool TrySetValueToNVS(this Vault vault, string key, string value, string @namespace = null, MFNamedValueType namedValueType = MFNamedValueType.MFValueSettingMachine)
    {
      try
      {
        vault.SetValueToNVS(key, value, @namespace, namedValueType);
        return true;
      }
      catch (Exception)
      {
        return false;
      }
    }
    public static void SetValueToNVS(this Vault vault, string key, string value, string @namespace, MFNamedValueType namedValueType = MFNamedValueType.MFValueSettingMachine)
    {
      try
      {
        var settingsArray = new NamedValuesClass { [key] = value };
        // With a null vault or storage object, nothing is written and no error is raised.
        vault?.NamedValueStorageOperations?.SetNamedValues(namedValueType, @namespace, settingsArray);
      }
      catch(Exception ex)
      {
        throw new NamedValueStorageException($"Error setting value of key {key} in named value storage.", ex);
      }
    }
  }
}
