/*
 * Turns an update-feed JSON object into a release record. It accepts the record only when every
 * field has the expected shape: a three-part numeric version, a fixed product id, an installer
 * address rebuilt from that version, a positive size up to 8 GiB, and a 64-hex-digit SHA-256.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

internal sealed class ClientRelease
{
    public Version Version;
    public Uri Installer;
    public long Bytes;
    public string Sha256;

    internal static ClientRelease Parse(string json)
    {
        // A payload over 8192 characters makes the deserializer throw. A missing key in the
        // lookups below throws KeyNotFoundException.
        var values = new JavaScriptSerializer { MaxJsonLength = 8192 }
            .Deserialize<Dictionary<string, object>>(json);
        string raw = Convert.ToString(values["version"], CultureInfo.InvariantCulture);
        // Each part may have up to four digits, e.g. "1.2.30". The string is checked here before
        // it is spliced into the expected installer address.
        if (!Regex.IsMatch(raw, @"^\d{1,4}\.\d{1,4}\.\d{1,4}$")) throw new InvalidDataException("Invalid version in update feed.");
        string installer = "https://dratevo.com/downloads/ac2/v" + raw + "/AC2-Unreal-Setup-" + raw + ".exe";
        long bytes = Convert.ToInt64(values["bytes"], CultureInfo.InvariantCulture);
        string sha256 = Convert.ToString(values["sha256"]);
        // The feed's installer field must equal the address rebuilt from the version, character
        // for character.
        if (Convert.ToString(values["product"]) != "ac2-unreal-windows-x64" ||
            Convert.ToString(values["installer"]) != installer ||
            bytes <= 0 || bytes > 8L << 30 || !Regex.IsMatch(sha256, @"^[a-fA-F0-9]{64}$"))
            throw new InvalidDataException("Invalid Windows installer metadata.");
        return new ClientRelease { Version = new Version(raw), Installer = new Uri(installer), Bytes = bytes, Sha256 = sha256 };
    }
}
