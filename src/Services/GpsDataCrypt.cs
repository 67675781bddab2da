/*
 * Turns telemetry records whose position fields arrive as one encrypted string into records with
 * plain latitude, longitude, angle and speed. DecryptEncryptedTelemetryData decrypts through
 * DecryptEncryptedGPSData and then copies the remaining fields from the source record.
 * DecryptEncryptedGPSData splits the string into four parts and decrypts each with DecryptString,
 * which uses AES-CBC keyed by PBKDF2 from the given password. Any decoding failure yields a record
 * with latitude and longitude of -90000, and only the first such failure in the process is
 * reported to App Center.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.IO;
using System.Security.Cryptography;

using EvleVia.Models;
using Newtonsoft.Json.Linq;
using Xamarin.Forms;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using EvleVia.Helpers;

namespace EvleVia.Services
{
    public class GpsDataCrypt
    {
        /// <summary>
        /// Static, and nothing in this class resets it, so across the whole process at most one
        /// decoding error is sent to TrackError.
        /// </summary>
        private static bool firstDecodingExceptionSent = false;


        [System.Diagnostics.CodeAnalysis.SuppressMessage("Globalization", "CA1303:Non localizzare valori letterali", Justification = "<In attesa>")]
        public static TelemetryData DecryptEncryptedTelemetryData(TelemetryData t, string GpsDecryptKey)
        {

            // Only the four position fields come from decryption; everything else, including the
            // encrypted string itself, is copied from t below. A failed decryption still keeps the
            // record's id, date and device uid.
            var ris = DecryptEncryptedGPSData(t, GpsDecryptKey);

            //valorizzo anche il resto dei valor
            ris.EncryptedData = t.EncryptedData;
            ris.IdTelemetry = t.IdTelemetry;
            ris.Year = t.Year;
            ris.IdCommand = t.IdCommand;
            ris.InputGpioValue = t.InputGpioValue;
            ris.DateTelemetry = t.DateTelemetry;
            ris.DeviceUid = t.DeviceUid;
            ris.OutputGpioValue = t.OutputGpioValue;
            ris.PositionType = t.PositionType;
            ris.PowerSupplyLevel = t.PowerSupplyLevel;
            ris.GsmOperator = t.GsmOperator;
            ris.GsmSignal = t.GsmSignal;
            ris.BatteryLevel = t.BatteryLevel;


            return ris;
        }


        [System.Diagnostics.CodeAnalysis.SuppressMessage("Design", "CA1031:Non intercettare tipi di eccezione generali", Justification = "<In attesa>")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Minor Code Smell", "S2486:Generic exceptions should not be ignored", Justification = "<In attesa>")]
        private static TelemetryData DecryptEncryptedGPSData(TelemetryData t, string key)
        {
            try
            {
                var ris = new TelemetryData();

                string[] splitData = t.EncryptedData.Split(';');
                // The payload must be exactly four ';'-separated parts, in the order latitude,
                // longitude, angle, speed. "a;b;c" or a fifth part returns the -90000 record
                // without any error report.
                if (splitData.Length != 4)
                {
                    return new TelemetryData { Latitude = -90000, Longitude = -90000 };
                }


                ris.Latitude = ConvertToDouble(DecryptString(splitData[0], key));
                ris.Longitude = ConvertToDouble(DecryptString(splitData[1], key));
                // Convert.ToInt32 accepts only whole numbers, so a decrypted angle like "12.5"
                // throws and the whole record falls back to -90000. Bad coordinate text is treated
                // differently: ConvertToDouble turns it into 0.
                ris.Angle = Convert.ToInt32(DecryptString(splitData[2], key));
                ris.Speed = Convert.ToInt32(DecryptString(splitData[3], key));

                return ris;
            }
            catch (Exception ex)
            {
                // Exceptions from base64 decoding, decryption or number parsing all land here;
                // after the first report, later ones are dropped silently.
                if (!firstDecodingExceptionSent)
                {
                    AppCenterHelpers.TrackError(ex,
                        new Dictionary<string, string>
                        {
                            {"IdTelemetry", t.IdTelemetry.ToString()},
                            {"uid", t.DeviceUid}
                        });
                    firstDecodingExceptionSent = true;

                }
            }

            // Angle and Speed keep their default of 0 in this fallback record.
            return new TelemetryData
            {
                Latitude = -90000,
                Longitude= -90000
            };
        }

        /// <summary>
        /// Parses with the invariant culture so "45.5" reads as 45.5 whatever the device locale.
        /// Null or unparsable text gives 0 instead of throwing.
        /// </summary>
        public static double ConvertToDouble(string s)
        {
            try
            {
                return double.Parse(s, CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// Decrypts one field. stringa is base64 ciphertext, decrypted with AES-128 in CBC mode
        /// with PKCS7 padding, and the plaintext bytes are read as UTF-16 text. Invalid base64, a
        /// wrong password or bad padding throws to the caller.
        /// </summary>
        public static string DecryptString(string stringa, string Password)
        {
            var AesKeySizeInBits = 128;

            byte[] salt = Encoding.Unicode.GetBytes("SALT_PLACEHOLDER");

            var ciphertextBytes = Convert.FromBase64String(stringa);
            byte[] plainBytes = null;

            // Creiamo uno stream per il file di output (scritto in memoria, piu' efficiente
            // che usare il File System

            var Rfc2898KeygenIterations = 100;

            // Istanziamo l'implementazione di AES
            using (Aes aes = new AesManaged())
            {
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                aes.KeySize = AesKeySizeInBits;

                // Creiamo il valore hash della password per 
                // creare la chiave

                var length = aes.KeySize / 8;

                var keyStrengthInBytes = length;
                var rfc2898DeriveBytes = new Rfc2898DeriveBytes(
                    Password, salt, Rfc2898KeygenIterations);
                // Key and IV come from the same PBKDF2 byte stream: 128 / 8 gives 16, so the first
                // 16 bytes become the key and the next 16 the IV. The order of these two GetBytes
                // calls must match the encrypting side.
                aes.Key = rfc2898DeriveBytes.GetBytes(keyStrengthInBytes);

                // setto il vettore di inizializzazione
                var ivStringLength = length;
                aes.IV = rfc2898DeriveBytes.GetBytes(ivStringLength);

                using (MemoryStream sourceStream = new MemoryStream())
                {
                    // Disposing the CryptoStream at the end of this block flushes the final padded
                    // block into sourceStream before ToArray reads it. ToArray still works on the
                    // MemoryStream after the CryptoStream has closed it.
                    using (CryptoStream cs = new CryptoStream(sourceStream, aes.CreateDecryptor(), CryptoStreamMode.Write))
                    {
                        cs.Write(ciphertextBytes, 0, ciphertextBytes.Length);
                    }

                    plainBytes = sourceStream.ToArray();

                }
            }

            return Encoding.Unicode.GetString(plainBytes);
        }



    }
}
