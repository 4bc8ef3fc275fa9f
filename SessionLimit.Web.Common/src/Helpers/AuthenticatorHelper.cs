/*
 * Handles TOTP two-factor setup. SecretKeyGenerator makes a random Base32 secret.
 * GenerateQRCodeForAuthenticator puts that secret in an otpauth URI and returns it as a base64 PNG
 * QR code for an authenticator app to scan. ValidateQRCodeData then checks a code typed back from
 * the app against the same secret. Nothing is stored here, so the caller must keep the secret
 * between these calls.
 */
using OtpNet;
using QRCoder;
using SessionLimit.Model.Items;
using SessionLimit.Web.Common.Extensions;
using SessionLimit.Web.Common.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Security.Cryptography;
using System.Text;

namespace SessionLimit.Web.Common.Helpers {
    public class AuthenticatorHelper : Singleton<AuthenticatorHelper> {
        public ResultItem GenerateQRCodeForAuthenticator(string userName, string appName, string secretKey, string issuer) {
            var resultItem = new ResultItem(true);
            // The label is app name and user name joined by a backslash. The secret must already
            // be Base32, such as the output of SecretKeyGenerator.
            string totpUri = $"otpauth://totp/{appName}\\{userName}?secret={secretKey}&issuer={issuer}";

            using (QRCodeGenerator qrGenerator = new QRCodeGenerator()) {
                // Error correction level Q lets the code still scan with about a quarter of it
                // damaged.
                using (QRCodeData qrCodeData = qrGenerator.CreateQrCode(totpUri, QRCodeGenerator.ECCLevel.Q)) {
                    using (QRCode qrCode = new QRCode(qrCodeData)) {
                        try {
                            // 10 pixels per module. The PNG bytes go into Data as base64, for
                            // example for use in a data URI.
                            using (Bitmap qrCodeImage = qrCode.GetGraphic(10)) {
                                using (MemoryStream stream = new MemoryStream()) {
                                    qrCodeImage.Save(stream, ImageFormat.Png);
                                    resultItem.IsOk = true;
                                    resultItem.Message = "Başarılı";
                                    resultItem.Data = Convert.ToBase64String(stream.ToArray());
                                    return resultItem;
                                }
                            }
                        }
                        catch (Exception err) {
                            resultItem.IsOk = false;
                            resultItem.Message = err.Message;
                            return resultItem;
                        }
                    }
                }
            }
        }

        public bool ValidateQRCodeData(string secretKey, string qrCodeData) {
            long timeStepMatched;
            var totp = new Totp(Base32Encoding.ToBytes(secretKey));
            // Otp.NET's default is 6-digit, 30-second codes. The RFC network-delay window also
            // accepts the step just before and just after the current one.
            return totp.VerifyTotp(DateTime.UtcNow, qrCodeData, out timeStepMatched, VerificationWindow.RfcSpecifiedNetworkDelay);
        }

        /// <summary>
        /// 32 random bytes make 256 bits, which encode to 52 Base32 characters with no '=' padding.
        /// </summary>
        public string SecretKeyGenerator(int length = 32) {
            using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider()) {
                byte[] data = new byte[length];
                rng.GetBytes(data);
                return Base32Encode(data);
            }
        }

        /// <summary>
        /// Reads the bytes as a bit stream, five bits per output character, looking at each byte
        /// paired with the next one (or zero past the end). For example, 0xFF gives 11111 and then
        /// 111 followed by two zero bits (11100), which is "74".
        /// </summary>
        private static string Base32Encode(byte[] data) {
            int i = 0, index = 0;
            StringBuilder result = new StringBuilder();

            while (index < data.Length) {
                byte b0 = data[index];
                byte b1 = (index < (data.Length - 1)) ? data[index + 1] : (byte)0;

                int combined = ((b0 & 0xFF) << 8) | (b1 & 0xFF);
                // Takes 5 bits starting at bit i of the current byte. If fewer than 5 remain, the
                // shift pulls the rest from the next byte.
                int bitCount = 5;
                int currentIndex = (combined >> (16 - i - bitCount)) & 0x1F;

                result.Append("ABCDEFGHIJKLMNOPQRSTUVWXYZ234567"[currentIndex]);

                i += bitCount;
                // Once the bit offset passes the current byte, the loop moves to the next byte and
                // keeps the leftover offset. It stops when the offset moves past the last byte.
                if (i >= 8) {
                    index++;
                    i -= 8;
                }
            }
            return result.ToString();
        }

    }
}
