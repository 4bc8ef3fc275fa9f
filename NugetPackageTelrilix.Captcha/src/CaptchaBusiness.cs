/*
 * Draws a random-text captcha into a PNG and later checks a typed answer against it.
 * GenerateCaptcha fills in default options, calls GenerateCaptchaImage to render the bitmap and
 * produce the text, base64-encodes the image, and serializes the text with an expiry time into a
 * JSON string placed in Key. IsValidCaptcha takes that JSON string back with the answer,
 * deserializes it, rejects it once expired, then compares the values. No state is kept between
 * calls, so the Key string carries everything validation needs.
 */
using Newtonsoft.Json;
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;

namespace NugetPackageTelrilix.Captcha
{
    public class CaptchaBusiness
    {
        #region methods

        #region captcha generate

        /// <summary>
        /// Defaults used when GenerateCaptcha receives null; the fields are public and mutable, so
        /// a caller can override any of them before the call.
        /// </summary>
        public class CaptchaOptions
        {
            public int ImageWidth = 150; //width of bitmap
            public int ImageHeight = 50; //height of bitmap
            public int CaptchaCodeLength = 4; //lenght of charater in captcha
            /// <summary>
            /// Added to DateTime.Now to set the expiry that IsValidCaptcha checks; with 60, an
            /// answer is reported as Expire one minute after generation.
            /// </summary>
            public int CaptchaExpireSecond = 60;
            /// <summary>
            /// Only returned alongside the bytes; the image is always saved as PNG whatever this
            /// holds.
            /// </summary>
            public String ContentType = "image/png"; //type is png
            public Color BgColor = Color.FromArgb(233, 236, 239);
            public Color CodeColor = Color.FromArgb(40, 167, 69);
            public Color ObsColor = Color.FromArgb(40, 167, 69);
        }

        /// <summary>
        /// Drawing order matters: background first, then lines and noise, then characters last so
        /// the text sits on top of the clutter.
        /// </summary>
        public (byte[], string, string) GenerateCaptchaImage(CaptchaOptions captchaOptions)
        {
            Random random = new Random();
            StringBuilder builder = new StringBuilder();

            using (MemoryStream memoryStream = new MemoryStream())
            {
                using (Bitmap bitmap = new Bitmap(captchaOptions.ImageWidth, captchaOptions.ImageHeight))
                {
                    using (Graphics graphics = Graphics.FromImage(bitmap))
                    {
                        //fill a rectangle with the background color
                        graphics.FillRectangle(new SolidBrush(captchaOptions.BgColor), 0, 0, captchaOptions.ImageWidth, captchaOptions.ImageHeight);

                        //code for obstacle captcha
                        using (Pen pen = new Pen(new SolidBrush(captchaOptions.ObsColor), 2))
                        {
                            // Ten 2-pixel lines; Next(0, width - 1) excludes its upper bound, so
                            // endpoints lie in 0..width-2, e.g. 0..148 for width 150.
                            for (int i = 0; i < 10; i++)
                            {
                                //draw a line between two random points
                                graphics.DrawLine(pen, new Point(random.Next(0, captchaOptions.ImageWidth - 1), random.Next(0, captchaOptions.ImageHeight - 1)), new Point(random.Next(0, captchaOptions.ImageWidth - 1), random.Next(0, captchaOptions.ImageHeight - 1)));
                            }
                        }

                        //generate noise point
                        for (int i = 0; i < 100; i++)
                        {
                            //set a random color for the point
                            bitmap.SetPixel(random.Next(captchaOptions.ImageWidth), random.Next(captchaOptions.ImageHeight), Color.FromArgb(random.Next()));
                        }

                        // The 100 noise pixels above use Color.FromArgb(random.Next()); since
                        // Next() is non-negative, the alpha byte stays in 0..127 and the noise is
                        // partly transparent.
                        using (Font font = new Font(FontFamily.GenericMonospace, 32, FontStyle.Bold | FontStyle.Italic, GraphicsUnit.Pixel))
                        {
                            // Each character is picked from the 61 symbols in the literal,
                            // appended, and then drawn at x = i*32 and a random y of 0..23. With
                            // the default length 4, glyphs start at x = 0, 32, 64 and 96, which
                            // fits a width of 150. Longer codes can reach past the right edge and
                            // be clipped, while the returned text still includes them.
                            for (int i = 0; i < captchaOptions.CaptchaCodeLength; i++)
                            {
                                builder.Append("abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ123456789".Substring(random.Next(0, "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ123456789".Length), 1));
                                graphics.DrawString("" + builder[builder.Length - 1], font, new SolidBrush(captchaOptions.CodeColor), (float)i * 32, random.Next(0, 24));
                            }
                        }

                        // Save must come before ToArray so the stream holds the encoded PNG;
                        // returning inside the using blocks still disposes the graphics, bitmap
                        // and stream after the array is copied.
                        bitmap.Save(memoryStream, System.Drawing.Imaging.ImageFormat.Png);
                        return (memoryStream.ToArray(), captchaOptions.ContentType, builder.ToString());
                    }
                }
            }
        }

        public CaptchaResponseItem GenerateCaptcha(CaptchaOptions captchaOptions)
        {
            try
            {
                captchaOptions = captchaOptions ?? new CaptchaOptions();

                captchaOptions.ImageWidth = captchaOptions.ImageWidth;



                var (byteArrayContent, contentType, value) = GenerateCaptchaImage(captchaOptions);
                var captchaCodeKeyWord = value;

                string imgBase64 = Convert.ToBase64String(byteArrayContent, 0, byteArrayContent.Length);

                var captchaItem = new CaptchaResponseItem()
                {
                    ImageBase64 = imgBase64
                };

                // ExpireDate is local time, matching the DateTime.Now comparison in
                // IsValidCaptcha.
                var captchaInfoItem = new CaptchaInfoItem()
                {
                    ExpireDate = DateTime.Now.AddSeconds(captchaOptions.CaptchaExpireSecond),
                    Value = captchaCodeKeyWord
                };

                captchaItem.Key = JsonConvert.SerializeObject(captchaInfoItem);
                return captchaItem;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        #endregion

        #region other

        /// <summary>
        /// Numbering starts at 1, so default(CaptchaValidationResultEnum), which is 0, matches no
        /// named value.
        /// </summary>
        public enum CaptchaValidationResultEnum
        {
            Valid = 1,
            NotValid = 2,
            NullParametter = 3,
            Expire = 4,
        }

        /// <summary>
        /// Checks run in order. Empty inputs or a JSON "null" give NullParametter, and a past
        /// expiry gives Expire before any comparison. After that the values must match exactly when
        /// isKeySensitive is true; otherwise both are lowercased with en-US culture first, so
        /// "aB3x" matches "AB3X". Malformed JSON makes the deserializer throw, and the exception is
        /// rethrown.
        /// </summary>
        public CaptchaValidationResultEnum IsValidCaptcha(string captchaValue, string captchaInfoJsonItem, bool isKeySensitive = false)
        {
            try
            {

                if (!String.IsNullOrEmpty(captchaValue) && !string.IsNullOrEmpty(captchaInfoJsonItem))
                {
                    var captchaInfoItem = JsonConvert.DeserializeObject<CaptchaInfoItem>(captchaInfoJsonItem);

                    if (captchaInfoItem == null)
                        return CaptchaValidationResultEnum.NullParametter;

                    if (captchaInfoItem.ExpireDate < DateTime.Now)
                        return CaptchaValidationResultEnum.Expire;

                    if (isKeySensitive && captchaInfoItem.Value == captchaValue)
                        return CaptchaValidationResultEnum.Valid;

                    if (!isKeySensitive && captchaInfoItem.Value.ToLower(CultureInfo.GetCultureInfo("en-Us")) == captchaValue.ToLower(CultureInfo.GetCultureInfo("en-Us")))
                        return CaptchaValidationResultEnum.Valid;

                    return CaptchaValidationResultEnum.NotValid;

                }

                return CaptchaValidationResultEnum.NullParametter;

            }
            catch (Exception ex)
            {

                throw ex;
            }

        }

        #endregion

        #endregion

        #region classes

        public class CaptchaResponseItem
        {
            public string ImageBase64 { get; set; }
            public string Key { get; set; }

        }

        /// <summary>
        /// Serialized into Key by GenerateCaptcha and read back by IsValidCaptcha, so renaming its
        /// properties changes the JSON and makes keys already issued fail to deserialize as
        /// expected.
        /// </summary>
        public class CaptchaInfoItem
        {
            public string Value { get; set; }
            public DateTime ExpireDate { get; set; }

        }

        #endregion
    }
}
