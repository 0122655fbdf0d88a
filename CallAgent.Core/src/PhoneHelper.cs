using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace CallAgent.Core
{
    /// <summary>
    /// متدهای کمکی برای مقایسه شماره‌های تلفن با فرمت‌های مختلف
    /// </summary>
    public static class PhoneHelper
    {
        /// <summary>
        /// نرمال‌سازی شماره تلفن برای مقایسه
        /// تبدیل همه فرمت‌ها به فرمت استاندارد مشترک
        /// </summary>
        public static string NormalizePhoneNumber(string number)
        {
            if (string.IsNullOrWhiteSpace(number))
                return string.Empty;

            // حذف فاصله و کاراکترهای ویژه
            number = new string(NormalizeDigitsToAscii(number).Where(c => (c >= '0' && c <= '9') || c == '+').ToArray());

            // اگر با 0098 شروع شود، به فرمت +98 تبدیل می‌شود
            if (number.StartsWith("0098", StringComparison.Ordinal))
                number = "+" + number.Substring(2);

            // The prefix rules are tried in order and the first match wins. For example,
            // 09123456789 becomes +989123456789, 9123456789 becomes +989123456789, and
            // 989123456789 becomes +989123456789.
            if (number.StartsWith("+98", StringComparison.Ordinal))
                return number;
            if (number.StartsWith("98", StringComparison.Ordinal) && number.Length == 12)
                return "+" + number;
            if (number.StartsWith("09", StringComparison.Ordinal) && number.Length == 11)
                return "+98" + number.Substring(1);
            if (number.StartsWith("9", StringComparison.Ordinal) && number.Length == 10)
                return "+98" + number;
            // Any other number that starts with 0 and has at least 10 digits also gets +98. For
            // example, 02112345678 becomes +982112345678.
            if (number.StartsWith("0", StringComparison.Ordinal) && number.Length >= 10)
                return "+98" + number.Substring(1);

            // Shorter local numbers and other country codes come back as bare digits, with any '+'
            // kept, and are not changed further.
            return number;
        }

        /// <summary>
        /// بررسی می‌کند که آیا این یک شماره تلفن استاندارد است یا نام/متن دلخواه
        /// </summary>
        public static bool IsStandardPhoneNumber(string? number)
        {
            if (string.IsNullOrWhiteSpace(number))
                return false;

            // اگر شامل حروف الفبا باشد، قطعاً نام است (EX: Vodafone, Cell One)
            if (number.Any(char.IsLetter))
                return false;

            // هر کاراکتر غیر رقمی (فاصله، خط تیره و ...) حذف شود تا چک کنیم طول عددی کافی دارد
            var digits = new string(NormalizeDigitsToAscii(number).Where(c => c >= '0' && c <= '9').ToArray());

            // یک شماره تماس معتبر باید حداقل 3 رقم عددی داشته باشد (مثل 110 یا ارتباطات اضطراری)
            return digits.Length >= 3;
        }

        /// <summary>
        /// Checks that a number has a safe phone-number shape for OS actions.
        /// </summary>
        public static bool IsDialablePhoneNumber(string? number)
        {
            if (string.IsNullOrWhiteSpace(number))
                return false;

            // The check runs on the normalized form, so spaces and dashes in the input are
            // allowed. The result must be an optional '+' and then 3 to 15 digits.
            return Regex.IsMatch(
                NormalizePhoneNumber(number),
                @"^\+?[0-9]{3,15}$",
                RegexOptions.CultureInvariant);
        }

        /// <summary>
        /// Masks a phone number for diagnostics. Only the final four digits remain visible.
        /// </summary>
        public static string MaskForLog(string? number)
        {
            if (string.IsNullOrWhiteSpace(number))
                return "(none)";

            var normalized = NormalizePhoneNumber(number);
            if (normalized.Length <= 4)
                return "****";

            // For example, 0912 345 6789 normalizes to +989123456789 and is logged as ***6789.
            // Results of four characters or fewer are fully hidden.
            return "***" + normalized[^4..];
        }

        /// <summary>
        /// بررسی یکسان بودن دو شماره تلفن با فرمت‌های مختلف
        /// </summary>
        public static bool IsSamePhoneNumber(string num1, string num2)
        {
            if (string.IsNullOrWhiteSpace(num1) || string.IsNullOrWhiteSpace(num2))
                return false;

            var normalized1 = NormalizePhoneNumber(num1);
            var normalized2 = NormalizePhoneNumber(num2);

            return string.Equals(normalized1, normalized2, StringComparison.Ordinal);
        }

        /// <summary>
        /// Flexible search that matches local, international, and formatted Iranian numbers.
        /// </summary>
        public static bool MatchesPhoneSearch(string? phoneNumber, string? searchText)
        {
            if (string.IsNullOrWhiteSpace(searchText))
                return true;

            if (string.IsNullOrWhiteSpace(phoneNumber))
                return false;

            var phoneDigits = DigitsOnly(phoneNumber);
            var searchDigits = DigitsOnly(searchText);

            // If the search text has no digits, such as a name, it matches nothing here. Only
            // empty or blank search text matches every number.
            if (searchDigits.Length == 0)
                return false;

            // A plain digit substring is tried first, so partial input like "345" matches.
            if (phoneDigits.Contains(searchDigits, StringComparison.Ordinal))
                return true;

            var normalizedPhone = DigitsOnly(NormalizePhoneNumber(phoneNumber));
            var normalizedSearch = DigitsOnly(NormalizePhoneNumber(searchText));

            if (normalizedSearch.Length > 0 &&
                normalizedPhone.Contains(normalizedSearch, StringComparison.Ordinal))
                return true;

            // Match Iranian numbers by their subscriber part, so +989351234567
            // also matches 09351234567 and 9351234567.
            var phoneSubscriber = StripIranianPrefix(normalizedPhone);
            // If normalizing the search gives nothing, the raw digits are used as a fallback. A
            // search of only a prefix, such as "0", strips to empty and does not match here.
            var searchSubscriber = StripIranianPrefix(normalizedSearch.Length > 0 ? normalizedSearch : searchDigits);

            return searchSubscriber.Length > 0 &&
                   phoneSubscriber.Contains(searchSubscriber, StringComparison.Ordinal);
        }

        private static string DigitsOnly(string value) =>
            new string(NormalizeDigitsToAscii(value).Where(c => c >= '0' && c <= '9').ToArray());

        private static string StripIranianPrefix(string digits)
        {
            // The prefixes are checked from longest to shortest, so 0098 is removed before 98 or 0
            // could match on their own.
            if (digits.StartsWith("0098", StringComparison.Ordinal) && digits.Length > 4)
                return digits.Substring(4);

            if (digits.StartsWith("98", StringComparison.Ordinal) && digits.Length > 2)
                return digits.Substring(2);

            if (digits.StartsWith("0", StringComparison.Ordinal) && digits.Length > 1)
                return digits.Substring(1);

            return digits;
        }

        private static string NormalizeDigitsToAscii(string value)
        {
            var sb = new StringBuilder(value.Length);
            foreach (var c in value)
            {
                sb.Append(c switch
                {
                    >= '\u06F0' and <= '\u06F9' => (char)('0' + (c - '\u06F0')), // Persian
                    >= '\u0660' and <= '\u0669' => (char)('0' + (c - '\u0660')), // Arabic-Indic
                    _ => c
                });
            }
            return sb.ToString();
        }
    }
}
