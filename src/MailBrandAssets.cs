/*
 * Decodes the embedded Base64 banner into PNG bytes on first call and caches them; if decoding
 * fails, an empty array is cached instead, so the decode is not retried.
 */
using System;

namespace ResSync
{
    /// <summary>
    /// 反馈邮件里用到的图片（以 Base64 内置，离线可用；发邮件时作为内嵌 image/png 使用）。
    /// 如要换图，只需改 Base64。
    /// </summary>
    internal static partial class MailBrandAssets
    {
        public static byte[] JazzpunkBanner()
        {
            if (_jazzpunkBanner == null)
            {
                try { _jazzpunkBanner = Convert.FromBase64String(JazzpunkBannerBase64); }
                catch { _jazzpunkBanner = new byte[0]; }
            }
            return _jazzpunkBanner;
        }
    }
}
