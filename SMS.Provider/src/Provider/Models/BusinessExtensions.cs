/*
 * Strips every non-digit from the phone string, passes the digits through CropStart with "00" and
 * then "0", and always reports true.
 */
using SMS.Provider.Extentions;
using System;
using System.Linq;

namespace SMS.Provider.Models
{
    public static class BusinessExtensions
    {
        public static (bool, string) ToCorrectPhoneNumber(this string phone)
        {
            var newNumber = new string(phone.ToCharArray().Where(x => Char.IsDigit(x)).ToArray()).CropStart("00").CropStart("0");
            return (true, newNumber);
        }
    }
}
