/*
 * Models a MAC address record with an id, a type and an optional user. Validate checks it in two
 * steps: first the attribute rule on the colon-separated format, then a rule that the type is not
 * None. TryParseFromHexString turns loosely written hex text into the AA:BB:CC:DD:EE:FF form, then
 * runs Validate on a throwaway instance to accept or reject the result.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace IpPbx.Configuration.Controller.Model
{
    public class MacAddress
    {
        #region プロパティ
        public int Id { get; set; }

        /// <summary>
        /// RegularExpressionAttribute needs the match to cover the whole string, so extra
        /// characters fail. Hex letters are accepted in either case and kept as written, and a null
        /// or empty Address passes.
        /// </summary>
        [RegularExpression(@"(([a-f]|[0-9]|[A-F]){2}\:){5}([a-f]|[0-9]|[A-F]){2}\b", ErrorMessage = "Format of mac address is invalid. Only format AA:BB:CC:DD:EE:FF is supported")]
        public string Address { get; set; }

        public MacAddressType Type { get; set; }

        public int? UserId { get; set; }
        #endregion

        #region メソッド

        public void Validate()
        {
            var context = new ValidationContext(this);            
            Validator.ValidateObject(this, context, true);
            // Runs after the attribute checks, so a bad address format is reported before a None
            // type.
            if (this.Type == MacAddressType.None)
            {
                throw new ValidationException("Invalid type of address");
            }
        }

        #region TryParseFromHexString
        /// <summary>
        /// 引数の文字列から "-" と ":" を除き、先頭の "MAC" を除いた先頭 12 文字から
        /// "AA:BB:CC:DD:EE:FF" 形式の MAC アドレスを生成する
        /// 
        /// 例:
        /// 引数が "MAC001122334455" の場合は "00:11:22:33:44:55" を生成
        /// </summary>
        /// <param name="mac">対象の文字列</param>
        /// <param name="nomalizedMacAddress">MAC アドレス</param>
        /// <returns></returns>
        public static bool TryParseFromHexString(string mac, out string nomalizedMacAddress)
        {
            try
            {
                if (string.IsNullOrEmpty(mac))
                {
                    // Null or empty input yields null here, while every other failure yields
                    // string.Empty from the catch.
                    nomalizedMacAddress = null;
                    return false;
                }

                var replaceMac = mac.Replace("-", "").Replace(":", "");

                if (replaceMac.StartsWith("MAC", StringComparison.OrdinalIgnoreCase))
                {
                    // The prefix match ignores case, so "mac" and "Mac" are also removed.
                    replaceMac = replaceMac.Substring(3);
                }

                // Only the first 12 characters are used. For example, "00-1a-2B-3c-4d-5e-ff"
                // becomes "001a2B3c4d5eff" and then "00:1a:2B:3c:4d:5e", with "ff" dropped. Fewer
                // than 12 characters makes Substring throw.
                nomalizedMacAddress =
                    $"{replaceMac.Substring(0, 2)}:{replaceMac.Substring(2, 2)}:{replaceMac.Substring(4, 2)}:{replaceMac.Substring(6, 2)}:{replaceMac.Substring(8, 2)}:{replaceMac.Substring(10, 2)}";

                var macAddress = new MacAddress()
                {
                    Address = nomalizedMacAddress,
                    Type = MacAddressType.OldVelvodexConnect100
                };

                // The type is set to a non-None value, so only the address format decides the
                // result; a pair such as "ZZ" throws ValidationException.
                macAddress.Validate();

                return true;
            }
            catch (Exception)
            {
                // Catches both the Substring range error and the validation failure, and reports
                // either one as false.
                nomalizedMacAddress = string.Empty;
                return false;
            }
        }
        #endregion

        #endregion
    }
}
