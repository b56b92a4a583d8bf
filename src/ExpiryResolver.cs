/*
 * Turns a stored license record into screenshot settings for an account and scope. Resolve reads a
 * start date from the app settings snapshot and looks up the license by a fixed key and the scope.
 * RecordParser then splits the license name into a code, an expiry date and an optional tier. A
 * null result means no license was found or its code doesn't match the account.
 */
using System;
using Oblatix.ManicTime.Shared.AppSettings;

class ExpiryResolver : ILicenseResolver {

    readonly SettingsReader _settingsReader;
    readonly GlobalAppSettings _appSettings;
    readonly string _licenseKey = StringTable.GetString(15016);

    public ExpiryResolver(SettingsReader settingsReader, GlobalAppSettings appSettings) {
        _settingsReader = settingsReader;
        _appSettings = appSettings;
    }
    
    public ScreenshotSettings? Resolve(string account, string scope) {
        var startDate = _appSettings.GetSnapshot().Get<DateOnly>(StringTable.GetString(14164));

        var license = _settingsReader.FindLicense(_licenseKey, scope);
        if (license == null)
            return null;
        
        var record = new RecordParser(license.LicenseName);
        
        // The encoded account is left-padded to the same length as the Code slice, so shorter
        // encodings can still match exactly.
        if (record.Code != TextHelper.Encode(account).PadLeft(ArrayResources.GetInt32(24), (char)ArrayResources.GetInt32(25)))
            return null;

        // The first argument is true only when expiry falls strictly before the configured start
        // date.
        return new ScreenshotSettings(record.ExpiryDate < startDate, record.ExpiryDate, record.Tier);
    }
    
    private class RecordParser {

        public string Code { get; }
        public DateOnly ExpiryDate { get; }
        public int? Tier { get; }

        public RecordParser(string value) {
            Code = value.Substring(ArrayResources.GetInt32(0), ArrayResources.GetInt32(24));
            // The day offset comes from the slice right after the code, with the same length, and
            // is added to a fixed base date.
            ExpiryDate = new DateOnly(ArrayResources.GetInt32(26), ArrayResources.GetInt32(3), ArrayResources.GetInt32(3)).AddDays(ParseDays(value.Substring(ArrayResources.GetInt32(24), ArrayResources.GetInt32(24))));
            // A tier is parsed only for one exact name length; any other length leaves Tier null.
            Tier = value.Length == ArrayResources.GetInt32(5) 
                ? ParseTier(value.Substring(ArrayResources.GetInt32(27), ArrayResources.GetInt32(23))) 
                : null;
        }

        /// <summary>
        /// Reads three bytes as base-factor digits, most significant first: bytes b0, b1, b2 give
        /// b0·f² + b1·f + b2.
        /// </summary>
        static int ParseDays(string text) {
            var bytes = BytesConverter.FromString(text);
            var factor = ArrayResources.GetInt32(1);
            return bytes[ArrayResources.GetInt32(0)] * factor * factor + bytes[ArrayResources.GetInt32(3)] * factor + bytes[ArrayResources.GetInt32(22)];
        }
        
        /// <summary>
        /// Same positional scheme as ParseDays, extended to four bytes: b0·f³ + b1·f² + b2·f + b3.
        /// </summary>
        static int ParseTier(string text) {
            var bytes = BytesConverter.FromString(text);
            var factor = ArrayResources.GetInt32(1);
            return bytes[ArrayResources.GetInt32(0)] * factor * factor * factor + bytes[ArrayResources.GetInt32(3)] * factor * factor + bytes[ArrayResources.GetInt32(22)] * factor + bytes[ArrayResources.GetInt32(24)];
        }
    }
}
