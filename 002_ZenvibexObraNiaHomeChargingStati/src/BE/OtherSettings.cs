/*
 * Holds the admin password hash, its salt and the trusted server public keys in one shared
 * instance. Current loads that instance lazily from an XML file, and WriteToFile saves it back. If
 * the file is missing, a new instance with an initial password is created and saved.
 * SetNewPassword and CheckPassword share one scheme: the password's UTF-16 bytes followed by the
 * salt bytes are hashed with SHA-1, and the hash and salt are kept as hyphenated hex text in Titan
 * and Ium.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;

namespace Zenvibex.ObraNia.HomeChargingStation.Common.BE
{
  /// <summary>
  /// Other settings, found in the file OtherSettings.xml
  /// </summary>
  public class OtherSettings
  {
    private List<string> _trustedServerPublicKeys;
    /// <summary>
    /// salted hash of admin password
    /// </summary>
    private string _titan;
    /// <summary>
    /// salt
    /// </summary>
    private string _ium;

    private static ZenvibexLogger _log = ZenvibexLogger.GetLogger();

    /// <summary>
    /// Guards both the first load and every WriteToFile. Monitor locks are reentrant, so the save
    /// made during the first load does not deadlock.
    /// </summary>
    private static object _lockCurrent = new object();
    private static OtherSettings _current = null;
    public static OtherSettings Current
    {
      get
      {
        // Double-checked: once the instance is loaded, the lock is skipped. If loading returns
        // null, _current stays null and the next access tries again.
        if (_current == null)
        {
          lock (_lockCurrent)
          {
            // check again as maybe another process has done this first before the lock
            if (_current == null)
              _current = GetOtherSettings(@"NANDFlash/Zenvibex/OtherSettings.xml");
          }
        }
        return _current;
      }
    }


    /// <summary>
    /// public keys used to verifying the Central system's digital signature to check if the message is truly from a valid Central system  
    /// </summary>
    public List<string> TrustedServerPublicKeys
    {
      get { return _trustedServerPublicKeys; }
      set { _trustedServerPublicKeys = value; }
    }

    public string Titan
    {
      get { return _titan; }
      set { _titan = value; }
    }

    public string Ium
    {
      get { return _ium; }
      set { _ium = value; }
    }

    /// <summary>
    /// Uses an 8-byte random salt and stores the hash and salt as hex pairs joined by hyphens. The
    /// 20-byte SHA-1 hash becomes 59 characters and the salt becomes 23. The file is then saved at
    /// once.
    /// </summary>
    public void SetNewPassword(string clearText)
    {
      _log.Info("Setting new admin password");
      byte[] salt = CreateSalt(8);
      byte[] passWD = GetBytes(clearText);
      byte[] titan = GenerateSaltedHash(passWD, salt);
      Titan = BitConverter.ToString(titan);
      Ium = BitConverter.ToString(salt);
      WriteToFile();
    }

    /// <summary>
    /// Rebuilds the hash from the stored salt and the given text, then compares it with the stored
    /// hash byte by byte. Titan and Ium must both be set, because their text is split for parsing.
    /// </summary>
    public bool CheckPassword(string clearText)
    {
      byte[] salt = ConvertHexString(Ium);
      byte[] hash = ConvertHexString(Titan);
      byte[] passWD = GetBytes(clearText);
      byte[] checkedHash = GenerateSaltedHash(passWD, salt);
      if (hash.Length != checkedHash.Length)
        return false;
      for (int i = 0; i < hash.Length; i++)
      {
        if (hash[i] != checkedHash[i])
          return false;
      }
      return true;

    }
    private static byte[] CreateSalt(int size)
    {
      var rng = new RNGCryptoServiceProvider();
      var buff = new byte[size];
      rng.GetBytes(buff);
      

      return buff;
    }
    /// <summary>
    /// Copies the string's UTF-16 code units raw, two bytes per char, so "ab" gives 4 bytes.
    /// </summary>
    private static byte[] GetBytes(string str)
    {
      byte[] bytes = new byte[str.Length * sizeof(char)];
      Buffer.BlockCopy(str.ToCharArray(), 0, bytes, 0, bytes.Length);
      return bytes;
    }
    /// <summary>
    /// Reverses BitConverter.ToString: "0A-FF" splits into two parts, each parsed as base 16,
    /// giving {0x0A, 0xFF}.
    /// </summary>
    private static byte[] ConvertHexString(string str)
    {
      string[] numbers = str.Split('-');
      byte[] hexNums = new byte[numbers.Length];
      for (int i = 0; i < numbers.Length; i++)
      {
        hexNums[i] = Convert.ToByte(numbers[i], 16);
      }
      return hexNums;
    }

    /// <summary>
    /// Hashes the password bytes followed by the salt bytes. A 4-byte password and an 8-byte salt
    /// make a 12-byte SHA-1 input, and the output is 20 bytes.
    /// </summary>
    private static byte[] GenerateSaltedHash(byte[] plainText, byte[] salt)
    {
      HashAlgorithm algorithm = new SHA1Managed();
      byte[] plainTextWithSaltBytes =
      new byte[plainText.Length + salt.Length];
      int i = 0;
      for (; i < plainText.Length; i++)
      {
        plainTextWithSaltBytes[i] = plainText[i];
      }
      for (i = 0; i < salt.Length; i++)
      {
        plainTextWithSaltBytes[plainText.Length + i] = salt[i];
      }
      return algorithm.ComputeHash(plainTextWithSaltBytes);
    }
    /// <summary>
    /// After logging, returns null if reading or deserializing throws. A new default instance is
    /// still returned if its save fails, because its hash and salt are set before the write.
    /// </summary>
    private static OtherSettings GetOtherSettings(string path)
    {
      FileStream fs = null;
      OtherSettings res = null;
      try
      {
        if (File.Exists(@"NANDFlash/Zenvibex/OtherSettings.xml"))
        {
          var xmlSerializer = new XmlSerializer(typeof(OtherSettings));
          fs = File.OpenRead(path);
          res = xmlSerializer.Deserialize(fs) as OtherSettings;
        }
        else
        {
          res = new OtherSettings();
          res.SetNewPassword("admin");
          res.WriteToFile();

        }
      }
      catch (Exception ex)
      {
        _log.ErrorException("",ex);
      }
      finally
      {
        if (fs != null) fs.Close();
      }
      return res;

    }

    /// <summary>
    /// Only logs, telling a missing list apart from an empty one.
    /// </summary>
    public void CheckTrustedServerPublicKeys()
    {
      if (this.TrustedServerPublicKeys == null)
      {
        _log.Warn("TrustedServerPublicKeys: list of trusted public keys is null!");
      }
      else if (this.TrustedServerPublicKeys.Count == 0)
      {
        _log.Warn("TrustedServerPublicKeys: list of trusted public keys is empty!");
      }
      else
        _log.Info("TrustedServerPublicKeys contains {0} public keys", this.TrustedServerPublicKeys.Count());
    }

    // re-serialize
    public void WriteToFile()
    {
      // File.CreateText replaces the whole file. XmlSerializer writes the public read-write
      // properties, and that is how the private fields reach disk. Errors propagate to the caller.
      lock (_lockCurrent)
      {
        StreamWriter sw = null;
        try
        {
          var xmlSerializer = new XmlSerializer(typeof (OtherSettings));
          sw = File.CreateText(@"NANDFlash/Zenvibex/OtherSettings.xml");
          xmlSerializer.Serialize(sw, this);
          sw.Flush();
        }
        finally
        {
          if (sw != null) sw.Close();
        }
      }
    }
  }
}
