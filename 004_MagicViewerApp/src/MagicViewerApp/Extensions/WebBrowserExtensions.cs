/*
 * Extension methods for a WebView2 that save a JPEG capture of its view to a time-stamped file,
 * run scripts embedded as resources, and read or change the page's localStorage. Every method goes
 * through CoreWebView2, so the control must be initialized first. The async void methods return to
 * the caller at their first await, so callers cannot wait for them to finish or catch their
 * exceptions.
 */
using MagicViewerApp.Forms;
using MagicViewerCommon;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace MagicViewerApp.Extensions
{
    public static class WebBrowserExtensions
    {
        public static async void SaveScreenShot(
            this WebView2 browser,
            MainForm form,
            string dir
        )
        {
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            DateTime datetime = DateTime.Now;
            // The text depends on the current culture; only '/' and ':' are removed, so spaces and
            // other separators stay, e.g. a time of "1:05:09 PM" becomes "10509 PM".
            string dateTimeText = $"{datetime.ToShortDateString()}_{datetime.ToLongTimeString()}";
            string filename = $"FILE_{dateTimeText.Replace("/", "").Replace(":", "")}";
            var filepath = Utils.GetSequenceFilePath(Path.Combine(dir, $"{filename}.jpg"));

            using MemoryStream stream = new MemoryStream();
            await browser.CoreWebView2.CapturePreviewAsync(
                CoreWebView2CapturePreviewImageFormat.Jpeg,
                stream
            );
            // The capture leaves the position at the end of the stream; without rewinding,
            // CopyToAsync would write an empty file.
            stream.Position = 0;

            // Save the screenshot to file
            using FileStream saveFileStream = new FileStream(filepath, FileMode.Create);
            await stream.CopyToAsync(saveFileStream);
        }

        public static async Task<string> EvaluateScriptFileAsync(
            this WebView2 browser,
            string filename
        )
        {
            string script;
            // The resource name is the given filename prefixed with "MagicViewerApp.Js.".
            using (
                Stream stream = Utils.GetEmbeddedFileStream("MagicViewerApp.Js." + filename)
            )
            using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
            {
                script = await reader.ReadToEndAsync();
            }

            // The result is the script's final value encoded as JSON, so a string result comes
            // back in quotes.
            return await browser.CoreWebView2.ExecuteScriptAsync(script);
        }

        public static async void ExecuteScriptFileAsync(
            this WebView2 browser,
            string filename
        )
        {
            string script;
            using (
                Stream stream = Utils.GetEmbeddedFileStream("MagicViewerApp.Js." + filename)
            )
            using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
            {
                script = await reader.ReadToEndAsync();
            }

            // The script's result is discarded.
            await browser.CoreWebView2.ExecuteScriptAsync(script);
        }

        public static async Task<string> GetLocalStorageItem(
            this WebView2 browser,
            string key
        )
        {
            // Serializing the key as a JSON string literal escapes quotes and backslashes in the
            // script; a null key becomes the empty key. A missing item comes back as the text
            // "null", a stored value abc as "\"abc\"".
            string script = $"localStorage.getItem({JsonConvert.SerializeObject(key ?? "")});";
            return await browser.CoreWebView2.ExecuteScriptAsync(script);
        }

        public static async void SetLocalStorageItem(
            this WebView2 browser,
            string key,
            string value
        )
        {
            // A null value is stored as an empty string rather than removing the item.
            string script = $"localStorage.setItem({JsonConvert.SerializeObject(key ?? "")}, {JsonConvert.SerializeObject(value ?? "")});";
            await browser.CoreWebView2.ExecuteScriptAsync(script);
        }

        public static async void RemoveLocalStorageItem(
            this WebView2 browser,
            string key
        )
        {
            string script = $"localStorage.removeItem({JsonConvert.SerializeObject(key ?? "")});";
            await browser.CoreWebView2.ExecuteScriptAsync(script);
        }

        public static async void ClearLocalStorage(this WebView2 browser)
        {
            // Removes every key stored for the current page's origin.
            string script = "localStorage.clear();";
            await browser.CoreWebView2.ExecuteScriptAsync(script);
        }
    }
}
