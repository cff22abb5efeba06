/*
 * Fetches recording lists, recording details, stream links, lyrics and profile data from the
 * recording site by reading JSON and scraping HTML; sends account and tracking calls to a backend
 * as JSON POSTs; and downloads, converts, tags and saves media files. Account methods write their
 * results into the static Settings store, and Download_Clicked reads those settings to pick output
 * formats and enforce the trial limit. Download_Clicked chains the other members in order: resolve
 * a stream URL, fetch the recording details, download or convert the file, fetch cover art and
 * lyrics, write tags in memory, save, then send one tracking call per performance key. Most
 * members catch every exception and return null, false, an empty string or an "EXCEPTION_ERROR:"
 * text instead of throwing. GetRecording and GetSongLyrics are the members that let exceptions
 * reach the caller.
 */
using EvraLor.Helpers;
using EvraLor.Models;
using EvraLor.Resources;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Plugin.ImageEdit;
using Plugin.ImageEdit.Abstractions;
using Plugin.LocalNotification;
using Smule;
using Smule.Tool;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;
using TagLib;
using TagLib.Id3v2;
using Tag = TagLib.Tag;
using Xamarin.Essentials;
using Xamarin.Forms;
using XFDownloadManager;
using Picture = TagLib.Picture;

namespace EvraLor
{
    /// <summary>
    /// Holds no per-user state of its own: account and preference values live in Settings, and the
    /// stream-URL cache and downloaded-key list live in static members of App, so several instances
    /// see the same data.
    /// </summary>
    public class DataStore
    {
        /// <summary>
        /// Resolved from DependencyService when the instance is built. It supplies output paths,
        /// file-exists checks, media-store inserts and completion notices, so each platform must
        /// register an IDownloader before a DataStore is created.
        /// </summary>
        private IDownloader downloader = DependencyService.Get<IDownloader>();
        /// <summary>
        /// Static, so one HttpClient and its connection pool serve every instance, both for media
        /// downloads and for cover art.
        /// </summary>
        static HttpClient httpClient = new HttpClient();

        /// <summary>
        /// Shared by the four list methods. It returns null in three cases: the service sends its
        /// exact empty-page reply, the reply has no "list" array, or any request or parse step
        /// throws. Otherwise it returns the parsed items. Page and PageSize only shape the URL,
        /// which the caller has already built.
        /// </summary>
        private async Task<IList<RecordingList>> GetRecordingListAsync(int Page, int PageSize, string urlAddress)
        {
            List<RecordingList> oRecordingList = null;
            try
            {
                string strReturn = await Helper.GetWebAsync(urlAddress);
                // This is an exact text match. A reply with the same meaning but different spacing
                // skips this branch, parses normally and yields an empty list instead of null, so
                // callers may see either value for "no more items".
                if (strReturn != "{\"list\":[],\"next_offset\":-1}")
                {
                    dynamic jo = JObject.Parse(strReturn);
                    // If the reply has no "list" token, jaList is null and the next line throws.
                    // The catch then leaves the result null.
                    JArray jaList = jo.SelectToken("list") as JArray;
                    // Serializes the array back to JSON text so RecordingList.FromJson can do the
                    // typed parse.
                    oRecordingList = RecordingList.FromJson(jaList.ToString()).ToList<RecordingList>();
                }
            }
            catch (Exception ex)
            {
                ex.ToString();
            }
            return await Task.FromResult(oRecordingList);
        }

        /// <summary>
        /// The offset is Page times PageSize, so page 0 starts at item 0 and page 2 with size 20
        /// asks for offset 40. It lists the recordings of the account in Settings.SmuleID.
        /// </summary>
        public async Task<IList<RecordingList>> GetItemsAsync(int Page, int PageSize)
        {
            string urlAddress = string.Format("https://www.smule.com/s/profile/performance/{0}/sing?offset={1}&size={2}", Settings.SmuleID, (Page == 0) ? "0" : (Page * PageSize).ToString(), PageSize.ToString());
            return await this.GetRecordingListAsync(Page, PageSize, urlAddress);
        }

        /// <summary>
        /// Uses the same offset rule as GetItemsAsync, applied to the favorites of
        /// Settings.SmuleID.
        /// </summary>
        public async Task<IList<RecordingList>> GetFavoritesAsync(int Page, int PageSize)
        {
            string urlAddress = string.Format("https://www.smule.com/{0}/favorites/json?offset={1}&size={2}", Settings.SmuleID, (Page == 0) ? "0" : (Page * PageSize).ToString(), PageSize.ToString());
            return await this.GetRecordingListAsync(Page, PageSize, urlAddress);
        }

        /// <summary>
        /// Lists the duet recordings that joined the performance named by Key, paged the same way.
        /// </summary>
        public async Task<IList<RecordingList>> GetEnsemblesAsync(string Key, int Page, int PageSize)
        {
            string urlAddress = string.Format("https://www.smule.com/p/{0}/list_duets?offset={1}&size={2}", Key, (Page == 0) ? "0" : (Page * PageSize).ToString(), PageSize.ToString());
            return await this.GetRecordingListAsync(Page, PageSize, urlAddress);
        }

        /// <summary>
        /// Reads its query from Settings.SearchString, not from a parameter. An empty or null query
        /// returns null without making a request.
        /// </summary>
        public async Task<IList<RecordingList>> GetSearchAsync(int Page, int PageSize)
        {
            List<RecordingList> retval = null;
            string urlAddress;
            urlAddress = Settings.SearchString;
            if (!string.IsNullOrEmpty(urlAddress))
            {
                // The query is URL-encoded so spaces and symbols survive. Results are fixed to
                // recordings, sorted by popularity, and paged like the other lists.
                urlAddress = string.Format("https://www.smule.com/search/by_type?q={0}&type=recording&sort=popular&offset={1}&size={2}", HttpUtility.UrlEncode(urlAddress), (Page == 0) ? "0" : (Page * PageSize).ToString(), PageSize.ToString());
                return await this.GetRecordingListAsync(Page, PageSize, urlAddress);
            }
            else
            {
                return await Task.FromResult(retval);
            }
        }

        /// <summary>
        /// Writes tags and a front cover into a media file on disk in place. It returns an empty
        /// string on success and the exception message on any failure, so callers must test for a
        /// non-empty result instead of catching.
        /// </summary>
        public async Task<string> SetMetaData(string fileName, SongMetaData songMetaData)
        {
            await Task.Yield();
            var retval = string.Empty;
            try
            {
                using TagLib.File mp3File = TagLib.File.Create(fileName);

                // tags is the file's own Tag object, so each assignment below changes the file
                // that Save writes.
                Tag tags = mp3File.Tag;

                tags.Title = songMetaData.songTitle;
                // Album combines title and performers. For example, title "Song" and performers
                // "A" give "Song - A".
                tags.Album = string.Format("{0} - {1}", songMetaData.songTitle, songMetaData.performers);
                tags.Performers = new string[] { songMetaData.performers };
                tags.AlbumArtists = new string[] { songMetaData.artist };
                tags.Lyrics = songMetaData.lyrics;
                tags.Year = (uint)songMetaData.createdDateTime.Year;
                // The Comment field holds the total listen count as decimal text, not a real
                // comment.
                tags.Comment = songMetaData.totalListen.ToString();

                byte[] coverData = songMetaData.coverData;
                string mimeType = "image/jpeg";

                // On every platform except UWP the cover is re-encoded to PNG through the image
                // plugin. On UWP the original bytes are stored as is and labelled image/jpeg.
                if (Device.RuntimePlatform != Device.UWP)
                {
                    coverData = (await CrossImageEdit.Current.CreateImageAsync(songMetaData.coverData)).ToPng();
                    mimeType = "image/png";
                }

                // A single front-cover frame replaces the whole picture list, so any pictures the
                // file already had are dropped.
                AttachedPictureFrame picFrame = new AttachedPictureFrame(new Picture(new ByteVector(coverData)));
                picFrame.Type = PictureType.FrontCover;
                picFrame.MimeType = mimeType;
                IPicture[] picturestoset = { picFrame };
                tags.Pictures = picturestoset;
                tags.CopyTo(mp3File.Tag, true);
                mp3File.Tag.Pictures = tags.Pictures;
                mp3File.Save();
                mp3File.Dispose();
            }
            catch (Exception ex)
            {
                retval = ex.Message;
            }
            return retval;
        }

        /// <summary>
        /// Tags a media file held in memory and returns the tagged bytes. The fileName is used only
        /// by TagLib to choose a format from its extension. It returns null on any failure, and
        /// Download_Clicked then saves the untagged bytes.
        /// </summary>
        public async Task<byte[]> SetMetaByURLMemory(byte[] data, string fileName, SongMetaData songMetaData)
        {
            await Task.Yield();
            byte[] retval = null;
            try
            {
                // A MemoryStream built over an existing array cannot grow. Copying into a second,
                // expandable MemoryStream lets Save write tags larger than the original header.
                MemoryStream memStreamInput = new MemoryStream(data);
                using (MemoryStream memStream = new MemoryStream())
                {
                    memStreamInput.CopyTo(memStream);
                    // This file object owns the stream being edited. Its Tag is the one finally
                    // saved.
                    TagLib.File mp3File = TagLib.File.Create(new SimpleFileAbstraction(new SimpleFile(fileName, memStream)));

                    // Reads the current tags through a second TagLib file over the same stream.
                    // The returned Tag then serves only as a holder of values, which are copied
                    // onto mp3File.Tag below.
                    Tag tags = FileTagReader(memStream, fileName);

                    tags.Title = songMetaData.songTitle;
                    tags.Album = string.Format("{0} - {1}", songMetaData.songTitle, songMetaData.performers);
                    tags.Performers = new string[] { songMetaData.performers };
                    tags.AlbumArtists = new string[] { songMetaData.artist };
                    tags.Lyrics = songMetaData.lyrics;
                    tags.Year = (uint)songMetaData.createdDateTime.Year;
                    tags.Comment = songMetaData.totalListen.ToString();
                    string yearInfo = string.Format("Year {0}", songMetaData.createdDateTime.Year.ToString());
                    // The genre is set to "Year " followed by the four-digit year of creation, so
                    // players that group by genre also group by year.
                    tags.Genres = new string[] { yearInfo };

                    byte[] coverData = songMetaData.coverData;
                    string mimeType = "image/jpeg";

                    if (Device.RuntimePlatform != Device.UWP)
                    {
                        // Waits synchronously for the PNG conversion. Outside UWP the stored cover
                        // is PNG; on UWP the raw cover bytes are labelled JPEG.
                        coverData = Task.Run(() => CrossImageEdit.Current.CreateImageAsync(songMetaData.coverData)).Result.ToPng();
                        mimeType = "image/png";
                    }

                    AttachedPictureFrame picFrame = new AttachedPictureFrame(new Picture(new ByteVector(coverData)));
                    picFrame.Type = PictureType.FrontCover;
                    picFrame.MimeType = mimeType;
                    IPicture[] picturestoset = { picFrame };

                    tags.Pictures = picturestoset;
                    // The second argument makes CopyTo overwrite fields on the target. The
                    // pictures and lyrics are then set directly on the file's tag as well, so they
                    // are present no matter which fields the copy carries.
                    tags.CopyTo(mp3File.Tag, true);
                    mp3File.Tag.Pictures = tags.Pictures;
                    mp3File.Tag.Lyrics = songMetaData.lyrics;

                    mp3File.Save();
                    mp3File.Dispose();
                    // ToArray returns the whole stream, so the result is the complete tagged file,
                    // not only the tag bytes.
                    retval = memStream.ToArray();
                }
            }
            catch (Exception ex)
            {
                ex.ToString();
            }
            return retval;
        }

        /// <summary>
        /// Scrapes one recording's JSON from the page at webUrl. Pages whose URL ends in
        /// "/ensembles" keep it under a "recording" key; others keep it under "performance". It
        /// returns null for an empty page, and request or parse exceptions reach the caller.
        /// </summary>
        public async Task<RecordingList> GetRecording(string webUrl)
        {
            string strReturn = await Helper.GetWebAsync(webUrl);
            if (!string.IsNullOrEmpty(strReturn))
            {
                RecordingList retval = null;
                if (webUrl.EndsWith("/ensembles"))
                {
                    // The end marker is the key that follows the object, so the captured text is
                    // the JSON object itself. If a marker is missing, GetStringBetween yields an
                    // empty string.
                    retval = RecordingList.FromJsonSingle(GetStringBetween(strReturn, "\"recording\":", ",\"performances\"", ""));
                }
                else
                {
                    retval = RecordingList.FromJsonSingle(GetStringBetween(strReturn, "\"performance\":", ",\"upNextRecommendations\"", ""));
                }
                return retval;
            }
            return null;
        }

        /// <summary>
        /// Finds a direct media URL for a recording page. It returns an empty string when the page
        /// cannot be fetched or the meta tag is missing. Any exception keeps whatever value was
        /// last assigned, so the scraped link can come back unresolved.
        /// </summary>
        public async Task<string> GetSongUrlAsync(string webUrl)
        {
            var retval = string.Empty;

            try
            {
                string strReturn = await Helper.GetWebAsync(webUrl);
                // A null page makes this check throw, and the outer catch returns an empty string.
                // A page shorter than two characters is treated as empty.
                if (strReturn.Length >= 2)
                {
                    try
                    {
                        // The link sits in an HTML attribute, so "&amp;" appears in it. Removing
                        // "amp;" turns each "&amp;" back into "&" in the query string.
                        retval = GetStringBetween(strReturn, "twitter:player:stream\" content=\"", "\">", "").Replace("amp;", "");
                        try
                        {
                            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(retval);
                            req.MaximumAutomaticRedirections = 1;
                            // With automatic redirects off, a redirect response comes back as is,
                            // so its Location header can be read instead of being followed.
                            req.AllowAutoRedirect = false;

                            using (HttpWebResponse response = (HttpWebResponse)req.GetResponse())
                            {
                                // Only a 302 Found response replaces the link. Any other status
                                // keeps the scraped URL.
                                if (response.StatusCode == HttpStatusCode.Found)
                                {
                                    retval = response.Headers["Location"].ToString();
                                    if (Path.GetExtension(retval) == ".m3u8")
                                    {
                                        // A playlist link is turned into a single transport-stream
                                        // file. For example, "..._video.m3u8" becomes
                                        // "..._360_video.ts", which DownloadFileInternal then
                                        // handles by its ".ts" extension.
                                        retval = retval.Replace("_video.m3u8", "_360_video.ts");
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            ex.ToString();
                        }
                    }
                    catch (Exception ex)
                    {
                        ex.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                ex.ToString();
            }

            return retval;
        }

        /// <summary>
        /// Only SongInfoUrl and ArrKey shape the request; the other identifying parameters do not
        /// change the result. Any exception is rethrown, so callers must handle failures. The
        /// result is an empty string when the page is empty or no lyrics are found.
        /// </summary>
        public async Task<string> GetSongLyrics(string WebUrl, string PerformanceKey, string ArrKey, string EnsembleType, bool seed, string SongInfoUrl, bool stripHTML = true)
        {
            var retval = string.Empty;
            try
            {
                string lyricMedStr = string.Empty;
                string webUrl = string.Empty;
                if (!string.IsNullOrEmpty(SongInfoUrl))
                {
                    // SongInfoUrl is a site-relative path, so it is appended to the site root.
                    // ArrKey is used only when SongInfoUrl is empty.
                    webUrl = string.Format("{0}{1}", "https://www.smule.com", SongInfoUrl);
                }
                else
                {
                    webUrl = string.Format("https://www.smule.com/song/x/{0}/arrangement", ArrKey);
                }

                string strReturn = await Helper.GetWebAsync(webUrl);
                if (!string.IsNullOrEmpty(strReturn))
                {
                    try
                    {
                        // Looks first for a server-rendered lyrics block. The regex dot does not
                        // match newlines, so a block that spans several lines gives an empty match
                        // and the JSON fallback runs.
                        lyricMedStr = GetStringBetween(strReturn, "<div class=\"lyrics content \">", "</div>", "");

                        if (!string.IsNullOrEmpty(lyricMedStr))
                        {
                            retval = System.Web.HttpUtility.HtmlDecode(lyricMedStr);
                        }
                        else
                        {
                            retval = System.Web.HttpUtility.HtmlDecode(GetStringBetween(strReturn, "\"lyrics\":\"", "\",\"", "").Replace("\\u003c", "<").Replace("\\u003e", ">").Replace("\\u0026", "&"));
                        }
                    }
                    catch (Exception)
                    {
                        // The same JSON fallback is used if the first extraction throws, so both
                        // paths produce text of the same form.
                        retval = System.Web.HttpUtility.HtmlDecode(GetStringBetween(strReturn, "\"lyrics\":\"", "\",\"", "").Replace("\\u003c", "<").Replace("\\u003e", ">").Replace("\\u0026", "&"));
                    }
                    if (stripHTML)
                    {
                        // Paragraph tags are removed and each <br> becomes CRLF, so embedded
                        // lyrics read as plain lines. Other tags are left in place.
                        retval = retval.Replace("<p>", "").Replace("</p>", "").Replace("<br>", "\r\n");
                    }
                }
            }
            catch (Exception ex)
            {
                ex.ToString();
                throw;
            }

            return retval;
        }

        /// <summary>
        /// Returns an empty ProfileItem, not null, when Settings.SmuleID is unset or the lookup
        /// fails.
        /// </summary>
        public async Task<ProfileItem> GetProfileItemAsync()
        {
            ProfileItem retval = new ProfileItem();
            try
            {
                if (!string.IsNullOrEmpty(Settings.SmuleID))
                {
                    retval = await GetProfileItemAsync(Settings.SmuleID);
                }
            }
            catch (Exception ex)
            {
                ex.ToString();
            }
            return retval;
        }

        /// <summary>
        /// The start and end strings are placed into a regex without escaping, so they must not
        /// contain regex metacharacters unless those are meant as pattern syntax. A non-empty
        /// pattern replaces both.
        /// </summary>
        public string GetStringBetween(string sourceString, string startString, string endString, string pattern = "")
        {
            if (string.IsNullOrEmpty(pattern))
            {
                // The lazy group takes the shortest text between the first start match and the
                // next end match. For example, searching "\"handle\":\"ab\",\"x\":\"y\"" for start
                // "\"handle\":\"" and end "\"" gives "ab".
                pattern = string.Format("{0}(.*?){1}", startString, endString);
            }
            Regex regex = new Regex(pattern);
            // When nothing matches, Groups[1] is an unsuccessful group whose text is empty, so the
            // method returns "" instead of null.
            return regex.Match(sourceString).Groups[1].ToString();
        }

        /// <summary>
        /// Fills the profile fields by scraping JSON keys from the profile page. A field whose key
        /// is missing stays empty, and any failure returns the partly filled or empty item.
        /// </summary>
        public async Task<ProfileItem> GetProfileItemAsync(string SmuleID)
        {
            ProfileItem retval = new ProfileItem();
            try
            {
                if (!string.IsNullOrEmpty(SmuleID))
                {
                    string urlAddress = string.Format("https://www.smule.com/{0}", SmuleID);
                    string strReturn = await Task.Run(() =>
                    {
                        return Helper.GetWebAsync(urlAddress);
                    });
                    if (!string.IsNullOrEmpty(strReturn))
                    {
                        // Each value is read only when it is written as a quoted string. A key
                        // whose value is an unquoted number gives an empty field.
                        retval.SmuleID = GetStringBetween(strReturn, "\"handle\":\"", "\"", "");
                        retval.PhotoProfileURL = GetStringBetween(strReturn, "\"pic_url\":\"", "\"", "");
                        retval.Followers = GetStringBetween(strReturn, "\"followers\":\"", "\"", "");
                        // Following is read from the "followees" key.
                        retval.Following = GetStringBetween(strReturn, "\"followees\":\"", "\"", "");
                        // The literal "\r\n" escape pairs are replaced before single "\n" escapes.
                        // In the other order, the "\n" inside each pair would be replaced first
                        // and a stray "\r" escape would be left behind.
                        retval.Blurb = WebUtility.HtmlDecode(GetStringBetween(strReturn, "\"blurb\":\"", "\"", "")).Replace("\\r\\n", Environment.NewLine).Replace("\\n", Environment.NewLine);
                    }
                }
            }
            catch (Exception ex)
            {
                ex.ToString();
            }
            return retval;
        }

        /// <summary>
        /// Opens the stream as a media file chosen by the name's extension, saves, and disposes it,
        /// then returns the Tag read from it for use as a value holder.
        /// </summary>
        public Tag FileTagReader(Stream stream, string fileName)
        {
            TagLib.File mp3File = TagLib.File.Create(new SimpleFileAbstraction(new SimpleFile(fileName, stream)));
            Tag tags = mp3File.Tag;
            mp3File.Save();
            mp3File.Dispose();
            return tags;
        }

        /// <summary>
        /// Chooses between a direct download and a remote MP3 conversion, based on the extension of
        /// the source URL and of the target name. A ".m4a", ".mp4" or ".ts" source with a ".mp3"
        /// target is converted; every other pair is downloaded as is. It returns the file bytes, or
        /// null on failure.
        /// </summary>
        public async Task<byte[]> DownloadFileInternal(string url, string fileName)
        {
            byte[] data = null;
            string outputPath = downloader.GetOutputPath(fileName);
            bool isConvert = false;
            var ext1 = Path.GetExtension(url).ToLower();
            var ext2 = Path.GetExtension(fileName).ToLower();
            // For example, a "..._360_video.ts" URL with target "Song_key.mp3" is converted, while
            // the same URL with target "Song_key.mp4" is downloaded unchanged.
            if (ext1 == ".m4a")
            {
                if (ext2 == ".mp3")
                {
                    isConvert = true;
                }
                else
                {
                    data = await DownloadFile(url, outputPath);
                }
            }
            else if (ext1 == ".mp4")
            {
                if (ext2 == ".mp3")
                {
                    isConvert = true;
                }
                else
                {
                    data = await DownloadFile(url, outputPath);
                }
            }
            else if (ext1 == ".ts")
            {
                if (ext2 == ".mp3")
                {
                    isConvert = true;
                }
                else
                {
                    data = await DownloadFile(url, outputPath);
                }
            }
            else
            {
                data = await DownloadFile(url, outputPath);
            }

            if (isConvert)
            {
                // The converted MP3 bytes come back from the backend, so no local audio processing
                // is involved.
                data = ConvertToMP3(url, fileName);
            }
            return data;
        }

        /// <summary>
        /// Reads the whole response into memory and returns it. It writes nothing to disk. Any
        /// failure, including a non-success status, returns null.
        /// </summary>
        async Task<byte[]> DownloadFile(string url, string fileName)
        {
            byte[] data = null;
            try
            {
                // ResponseHeadersRead returns as soon as headers arrive, so the body is read below
                // in chunks instead of being buffered twice by HttpClient.
                using (HttpResponseMessage response = httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).Result)
                {
                    // A non-success status throws here, and the catch turns it into a null result.
                    response.EnsureSuccessStatusCode();

                    using (var filestream = await response.Content.ReadAsStreamAsync())
                    {
                        long totalRead = 0;
                        // Chunks are 50 times 1024, which is 51,200 bytes. The loop ends when
                        // ReadAsync returns 0 at the end of the stream.
                        byte[] buffer = new byte[50 * 1024];
                        using (MemoryStream ms = new MemoryStream())
                        {
                            int read;
                            while ((read = await filestream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                            {
                                totalRead += read;
                                ms.Write(buffer, 0, read);
                            }
                            data = ms.ToArray();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ex.ToString();
            }
            return data;
        }

        /// <summary>
        /// Posts one download record to the backend. It returns true whenever the request completes
        /// without an exception, and the response body is ignored. It returns false on any failure,
        /// including an error status, which GetResponse raises as an exception.
        /// </summary>
        public bool Track(string SmuleID, string EmailAddress, string Key, string Title, string Artist, string OwnerHandle, string DuetHandle, string ArrKey, string SongInfoUrl, string SongId, string CoverUrl)
        {
            try
            {
                Tracking tracking = new Tracking();
                tracking.SmuleID = SmuleID;
                tracking.EmailAddress = EmailAddress;
                tracking.PerformanceKey = Key;
                tracking.Title = Title;
                tracking.Artist = Artist;
                tracking.OwnerHandle = OwnerHandle;
                tracking.DuetHandle = DuetHandle;
                tracking.ArrKey = ArrKey;
                tracking.SongInfoUrl = SongInfoUrl;
                tracking.SongId = SongId;
                tracking.CoverUrl = CoverUrl;
                tracking.ApplicationVersion = App.ApplicationVersion;
                string json = JsonConvert.SerializeObject(tracking);
                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create("https://backend.example/api/TrackingFunction?code=YOUR_FUNCTION_KEY");
                httpWebRequest.Method = "POST";
                httpWebRequest.ContentType = "application/json";
                Stream requestStream = httpWebRequest.GetRequestStream();
                byte[] buffer = Encoding.UTF8.GetBytes(json);
                requestStream.Write(buffer, 0, buffer.Length);
                requestStream.Close();
                var httpResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                httpResponse.Close();
                return true;
            }
            catch (Exception e)
            {
                e.ToString();
                return false;
            }
        }

        /// <summary>
        /// Sends the account's preference flags to the backend. It returns true only when the body,
        /// with its quotes removed, is exactly "OK". ReturnValue carries the body text, or
        /// "EXCEPTION_ERROR:" followed by the exception message.
        /// </summary>
        public bool UpdateCustomer(string SmuleID, string EmailAddress, 
            string Language, 
            string ShowPreviewPage, 
            string ShowLyricsInPreviewPage, 
            string ConvertSongToMp3, 
            string ConvertVideoToMp3, 
            string EmbedLyricsInMp3, out string ReturnValue)
        {
            try
            {
                Customer customer = new Customer();
                customer.SmuleID = SmuleID;
                customer.EmailAddress = EmailAddress;
                customer.Language = Language;
                customer.ShowPreviewPage = ShowPreviewPage;
                customer.ShowLyricsInPreviewPage = ShowLyricsInPreviewPage;
                customer.ConvertSongToMp3 = ConvertSongToMp3;
                customer.ConvertVideoToMp3 = ConvertVideoToMp3;
                customer.EmbedLyricsInMp3 = EmbedLyricsInMp3;
                customer.ApplicationVersion = App.ApplicationVersion;
                string json = JsonConvert.SerializeObject(customer);
                string strReturn = string.Empty;
                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create("https://backend.example/api/UpdateCustomerFunctionV2?code=YOUR_FUNCTION_KEY");
                httpWebRequest.Method = "POST";
                httpWebRequest.ContentType = "application/json";
                Stream requestStream = httpWebRequest.GetRequestStream();
                byte[] buffer = Encoding.UTF8.GetBytes(json);
                requestStream.Write(buffer, 0, buffer.Length);
                requestStream.Close();
                using (HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse())
                {
                    using (Stream stream = httpWebResponse.GetResponseStream())
                    {
                        using (StreamReader streamReader = new StreamReader(stream))
                        {
                            // The backend answers with a JSON string, so removing every double
                            // quote turns "\"OK\"" into OK before the comparison. Quotes inside a
                            // longer message are removed too.
                            strReturn = streamReader.ReadToEnd().Replace("\"", "");
                        }
                    }
                    if (strReturn == "OK")
                    {
                        ReturnValue = strReturn;
                        return true;                        
                    }
                    else
                    {
                        ReturnValue = strReturn;
                        return false;
                    }
                }
            }
            catch (Exception e) 
            {
                e.ToString();
                ReturnValue = "EXCEPTION_ERROR:" + e.Message;
                return false;
            }
        }

        /// <summary>
        /// Computes a four-character code from the address and sends it, together with a localized
        /// subject and text, to the backend. It uses the same "OK" and EXCEPTION_ERROR contract as
        /// UpdateCustomer.
        /// </summary>
        public bool PreRegister(string EmailAddress, out string ReturnValue)
        {
            try
            {
                // The code depends on codeKey, so checking a user's entry means calling
                // GetHashEmail again while the same key is in memory.
                string RegistrationCode = GetHashEmail(EmailAddress);
                Customer customer = new Customer();
                customer.EmailAddress = EmailAddress;
                customer.Subject = AppResources.RegistrationCode;
                customer.EmailText = AppResources.YourRegistrationCodeText;
                customer.RegistrationCode = RegistrationCode;
                string json = JsonConvert.SerializeObject(customer);
                string strReturn = string.Empty;
                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create("https://backend.example/api/PreRegisterFunction?code=YOUR_FUNCTION_KEY");
                httpWebRequest.Method = "POST";
                httpWebRequest.ContentType = "application/json";
                Stream requestStream = httpWebRequest.GetRequestStream();
                byte[] buffer = Encoding.UTF8.GetBytes(json);
                requestStream.Write(buffer, 0, buffer.Length);
                requestStream.Close();
                using (HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse())
                {
                    using (Stream stream = httpWebResponse.GetResponseStream())
                    {
                        using (StreamReader streamReader = new StreamReader(stream))
                        {
                            strReturn = streamReader.ReadToEnd().Replace("\"", "");
                        }
                    }
                    if (strReturn == "OK")
                    {
                        ReturnValue = strReturn;
                        return true;                        
                    }
                    else
                    {
                        ReturnValue = strReturn;
                        return false;
                    }
                }
            }
            catch (Exception e) 
            {
                e.ToString();
                ReturnValue = "EXCEPTION_ERROR:" + e.Message;
                return false;
            }
        }

        /// <summary>
        /// Sends the address and the new hashed password. Success is signalled by a body starting
        /// with "SMULEID:", and ReturnValue then holds the account ID after that prefix. No
        /// Settings values are changed here.
        /// </summary>
        public bool ResetPassword(string EmailAddress, string hashedPassword, out string ReturnValue)
        {
            try
            {
                Customer customer = new Customer();
                customer.EmailAddress = EmailAddress;
                customer.Password = hashedPassword;
                string json = JsonConvert.SerializeObject(customer);
                string strReturn = string.Empty;
                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create("https://backend.example/api/ResetPasswordFunction?code=YOUR_FUNCTION_KEY");
                httpWebRequest.Method = "POST";
                httpWebRequest.ContentType = "application/json";
                Stream requestStream = httpWebRequest.GetRequestStream();
                byte[] buffer = Encoding.UTF8.GetBytes(json);
                requestStream.Write(buffer, 0, buffer.Length);
                requestStream.Close();
                using (HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse())
                {
                    using (Stream stream = httpWebResponse.GetResponseStream())
                    {
                        using (StreamReader streamReader = new StreamReader(stream))
                        {
                            strReturn = streamReader.ReadToEnd().Replace("\"", "");
                        }
                    }
                    if (strReturn.StartsWith("SMULEID:"))
                    {
                        // For example, the body "\"SMULEID: abc\"" loses its quotes, then its
                        // prefix, then the surrounding space, which leaves "abc".
                        string SmuleID = strReturn.Replace("SMULEID:", "").Trim();
                        ReturnValue = SmuleID;
                        return true;
                    }
                    else
                    {
                        ReturnValue = strReturn;
                        return false;
                    }
                }
            }
            catch (Exception e) 
            {
                e.ToString();
                ReturnValue = "EXCEPTION_ERROR:" + e.Message;
                return false;
            }
        }

        /// <summary>
        /// Works like PreRegister but uses the reset-password subject and text. The code comes from
        /// the same GetHashEmail, so one address gets the same code in both flows while codeKey is
        /// unchanged.
        /// </summary>
        public bool PreResetPassword(string EmailAddress, out string ReturnValue)
        {
            try
            {
                string RegistrationCode = GetHashEmail(EmailAddress);
                Customer customer = new Customer();
                customer.EmailAddress = EmailAddress;
                customer.Subject = AppResources.ResetPasswordCode;
                customer.EmailText = AppResources.YourResetPasswordCodeText;
                customer.RegistrationCode = RegistrationCode;
                string json = JsonConvert.SerializeObject(customer);
                string strReturn = string.Empty;
                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create("https://backend.example/api/PreResetPasswordFunction?code=YOUR_FUNCTION_KEY");
                httpWebRequest.Method = "POST";
                httpWebRequest.ContentType = "application/json";
                Stream requestStream = httpWebRequest.GetRequestStream();
                byte[] buffer = Encoding.UTF8.GetBytes(json);
                requestStream.Write(buffer, 0, buffer.Length);
                requestStream.Close();
                using (HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse())
                {
                    using (Stream stream = httpWebResponse.GetResponseStream())
                    {
                        using (StreamReader streamReader = new StreamReader(stream))
                        {
                            strReturn = streamReader.ReadToEnd().Replace("\"", "");
                        }
                    }
                    if (strReturn == "OK")
                    {
                        ReturnValue = strReturn;
                        return true;
                    }
                    else
                    {
                        ReturnValue = strReturn;
                        return false;
                    }
                }
            }
            catch (Exception e)
            {
                e.ToString();
                ReturnValue = "EXCEPTION_ERROR:" + e.Message;
                return false;
            }
        }

        /// <summary>
        /// Creates the account with its device details. Only an "OK" reply changes Settings, so a
        /// failed attempt leaves any earlier login in place.
        /// </summary>
        public bool Register(string SmuleID, string EmailAddress, string Password, 
            string DeviceID, string DeviceIdiom, string DeviceManufacturer, string DeviceModel, string DevicePlatform, string DeviceVersion, out string ReturnValue)
        {
            try
            {
                Customer customer = new Customer();
                customer.EmailAddress = EmailAddress;
                customer.Password = Password;
                customer.SmuleID = SmuleID;

                customer.DeviceID = DeviceID;
                customer.DeviceIdiom = DeviceIdiom;
                customer.DeviceManufacturer = DeviceManufacturer;
                customer.DeviceModel = DeviceModel;
                customer.DevicePlatform = DevicePlatform;
                customer.DeviceVersion = DeviceVersion;
                string json = JsonConvert.SerializeObject(customer);
                string strReturn = string.Empty;
                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create("https://backend.example/api/RegisterFunction?code=YOUR_FUNCTION_KEY");
                httpWebRequest.Method = "POST";
                httpWebRequest.ContentType = "application/json";
                Stream requestStream = httpWebRequest.GetRequestStream();
                byte[] buffer = Encoding.UTF8.GetBytes(json);
                requestStream.Write(buffer, 0, buffer.Length);
                requestStream.Close();
                using (HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse())
                {
                    using (Stream stream = httpWebResponse.GetResponseStream())
                    {
                        using (StreamReader streamReader = new StreamReader(stream))
                        {
                            strReturn = streamReader.ReadToEnd().Replace("\"", "");
                        }
                    }
                    // On success the given ID becomes both the main and the current account, and
                    // the credentials are stored.
                    if (strReturn == "OK")
                    {
                        ReturnValue = strReturn;                        
                        Settings.MainSmuleID = SmuleID;
                        Settings.SmuleID = SmuleID;
                        Settings.Email = EmailAddress;
                        Settings.Password = Password;
                        // Preferences go back to their defaults: convert songs to MP3 on,
                        // everything else off. The download count and all trial flags are cleared,
                        // which lifts any trial limit.
                        Settings.SettingsConvertSongToMp3 = true;
                        Settings.SettingsConvertVideoToMp3 = false;
                        Settings.SettingsEmbedLyricsInMp3 = false;
                        Settings.SettingsShowLyricsInPreviewPage = false;
                        Settings.SettingsShowPreviewPage = false;
                        Settings.CountDownload = 0;
                        Settings.IsRated = false;
                        Settings.IsTrial = false;
                        Settings.IsTrialOver = false;
                        return true;
                    }
                    else
                    {
                        ReturnValue = strReturn;
                        return false;
                    }                    
                }
            }
            catch (Exception e)
            {
                e.ToString();
                ReturnValue = "EXCEPTION_ERROR:" + e.Message;
                return false;
            }
        }

        /// <summary>
        /// Clears the account IDs and switches on trial mode. CountDownload and IsTrialOver are not
        /// reset, so a guest's download count carries over between guest logins.
        /// </summary>
        public void LoginGuest()
        {
            Settings.MainSmuleID = string.Empty;
            Settings.SmuleID = string.Empty;            
            // Email is set to a fixed placeholder so code that needs an address still has one
            // while no account exists.
            Settings.Email = "trial@guest.example";
            Settings.SettingsConvertSongToMp3 = true;
            Settings.SettingsConvertVideoToMp3 = false;
            Settings.SettingsEmbedLyricsInMp3 = false;
            Settings.SettingsShowLyricsInPreviewPage = false;
            Settings.SettingsShowPreviewPage = false;
            Settings.IsRated = false;
            Settings.IsTrial = true;
        }

        /// <summary>
        /// Sends an empty SmuleID, so the backend identifies the account by address and password
        /// alone. It follows the "SMULEID:" reply contract of ResetPassword.
        /// </summary>
        public bool Login(string EmailAddress, string Password, out string ReturnValue)
        {
            try
            {
                Customer customer = new Customer();
                customer.EmailAddress = EmailAddress;
                customer.Password = Password;
                customer.SmuleID = string.Empty;
                string json = JsonConvert.SerializeObject(customer);
                string strReturn = string.Empty;
                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create("https://backend.example/api/LoginFunction?code=YOUR_FUNCTION_KEY");
                httpWebRequest.Method = "POST";
                httpWebRequest.ContentType = "application/json";
                Stream requestStream = httpWebRequest.GetRequestStream();
                byte[] buffer = Encoding.UTF8.GetBytes(json);
                requestStream.Write(buffer, 0, buffer.Length);
                requestStream.Close();
                using (HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse())
                {
                    using (Stream stream = httpWebResponse.GetResponseStream())
                    {
                        using (StreamReader streamReader = new StreamReader(stream))
                        {
                            strReturn = streamReader.ReadToEnd().Replace("\"", "");
                        }
                    }
                    // On success it sets the same Settings values and defaults as Register, except
                    // Password, which this method does not store.
                    if (strReturn.StartsWith("SMULEID:"))
                    {
                        string SmuleID = strReturn.Replace("SMULEID:", "").Trim();
                        ReturnValue = SmuleID;
                        Settings.MainSmuleID = SmuleID;
                        Settings.SmuleID = SmuleID;
                        Settings.Email = EmailAddress;
                        Settings.SettingsConvertSongToMp3 = true;
                        Settings.SettingsConvertVideoToMp3 = false;
                        Settings.SettingsEmbedLyricsInMp3 = false;
                        Settings.SettingsShowLyricsInPreviewPage = false;
                        Settings.SettingsShowPreviewPage = false;
                        Settings.CountDownload = 0;
                        Settings.IsRated = false;
                        Settings.IsTrial = false;
                        Settings.IsTrialOver = false;
                        return true;
                    }
                    else
                    {
                        ReturnValue = strReturn;
                        return false;
                    }
                }
            }
            catch (Exception e) 
            {
                e.ToString();
                ReturnValue = "EXCEPTION_ERROR:" + e.Message;
                return false;
            }
        }

        /// <summary>
        /// Resets account, resume and navigation state. It leaves CountDownload, IsTrial,
        /// IsTrialOver and the conversion preferences unchanged.
        /// </summary>
        public void ClearSettings()
        {
            Settings.Email = string.Empty;
            Settings.MainSmuleID = string.Empty;
            Settings.SmuleID = string.Empty;
            Settings.ProfilePhotoUrl = string.Empty;
            Settings.IsItemsOnResume = false;
            Settings.IsFavoriteOnResume = false;
            Settings.IsEnsemblesOnResume = false;
            Settings.IsSearchOnResume = false;
            Settings.ShareURL = string.Empty;
            Settings.SearchString = string.Empty;
            Settings.Language = string.Empty;
            Settings.Password = string.Empty;
            Settings.RegisterData = string.Empty;
            Settings.ResetPasswordData = string.Empty;
            Settings.DownloadedItem = string.Empty;
        }

        // A random key known only to this run of the app, so no one can work out an address's code
        // from the address alone.
        static readonly byte[] codeKey = new HMACMD5().Key;

        /// <summary>
        /// Returns a short code for an address. Surrounding spaces and letter case are removed
        /// first, so " Name " and "name" give the same code. Encoding.ASCII turns any non-ASCII
        /// character into '?', so addresses that differ only in such characters share a code.
        /// </summary>
        public string GetHashEmail(string emailAddress)
        {
            // Create a new MD5 hasher keyed with codeKey, so the code can only come from the mail.
            HMACMD5 md5Hasher = new HMACMD5(codeKey);

            // Convert the input string to a byte array and compute the hash.
            var strByte = Encoding.ASCII.GetBytes(emailAddress.Trim().ToLower());
            // HMAC-MD5 always yields 16 bytes, which become 32 hex characters below.
            byte[] data = md5Hasher.ComputeHash(strByte);

            // Create a new Stringbuilder to collect the bytes
            // and create a string.
            StringBuilder sBuilder = new StringBuilder();

            // Loop through each byte of the hashed data 
            // and format each one as a hexadecimal string.
            for (int i = 0; i < data.Length; i++)
            {
                // "x2" writes each byte as two lowercase hex digits with a leading zero, so 10
                // becomes "0a". The method then keeps only the first four characters, the first
                // two bytes, which allows 65,536 possible codes.
                sBuilder.Append(data[i].ToString("x2"));
            }

            // Return the hexadecimal string.            
            return sBuilder.ToString().Substring(0, 4);
        }

        /// <summary>
        /// Returns the full 32-character lowercase MD5 hex of the input after the same trim and
        /// lowercase step, so inputs that differ only in case or surrounding spaces hash the same.
        /// No key is used, so the result is stable across runs.
        /// </summary>
        public string GetHashString(string str)
        {
            // Create a new instance of the MD5CryptoServiceProvider object.
            MD5 md5Hasher = MD5.Create();

            // Convert the input string to a byte array and compute the hash.
            var strByte = Encoding.ASCII.GetBytes(str.Trim().ToLower());
            byte[] data = md5Hasher.ComputeHash(strByte);

            // Create a new Stringbuilder to collect the bytes
            // and create a string.
            StringBuilder sBuilder = new StringBuilder();

            // Loop through each byte of the hashed data 
            // and format each one as a hexadecimal string.
            for (int i = 0; i < data.Length; i++)
            {
                sBuilder.Append(data[i].ToString("x2"));
            }

            // Return the hexadecimal string.            
            return sBuilder.ToString();
        }

        /// <summary>
        /// Runs one complete download and updates label as its progress indicator on the UI thread.
        /// It returns an empty string on success, or a localized message explaining the failure.
        /// </summary>
        public async Task<string> Download_Clicked(Label label, string performanceKey, string webUrl, string url = "")
        {
            // The count rises on every call, including calls that fail later.
            Settings.CountDownload++;
            if (Settings.IsTrial)
            {
                // A trial account that reaches ten downloads is marked over. For example, a count
                // of 9 becomes 10 here. MP3 conversion and lyric embedding are then switched off,
                // so later files keep their .m4a or .mp4 form.
                if (Settings.CountDownload >= 10)
                {
                    Settings.IsTrialOver = true;
                    Settings.SettingsConvertVideoToMp3 = false;
                    Settings.SettingsConvertSongToMp3 = false;
                    Settings.SettingsEmbedLyricsInMp3 = false;
                }
            }
            // The extensions are taken after the trial check, so the call that ends the trial
            // already uses the unconverted formats.
            string saveAsVideo = Settings.SettingsConvertVideoToMp3 ? ".mp3" : ".mp4";
            string saveAsAudio = Settings.SettingsConvertSongToMp3 ? ".mp3" : ".m4a";

            // Because this is true, the file-exists shortcut below never runs, and an existing
            // file is always replaced.
            bool isOverwriteExistingFile = true;
            string strReturn = string.Empty;

            // Label changes are posted to the main thread because this method continues on worker
            // threads after its awaits.
            Device.BeginInvokeOnMainThread(() =>
            {
                label.Text = "\uF243";
            });

            string RecordingURL = string.Format("https://www.smule.com{0}", webUrl);

            // Without a caller-supplied URL, it asks GetValidSongURL, which checks the cache and
            // can make network calls while this method waits.
            if (string.IsNullOrEmpty(url))
            {
                url = GetValidSongURL(performanceKey, webUrl);
            }

            // No stream URL means the recording cannot be downloaded. The icon is reset so the
            // user can try again.
            if (string.IsNullOrEmpty(url))
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    label.IsEnabled = true;
                    label.Text = FontAwesome.FontAwesomeIcons.Download;
                });
                return AppResources.PlaySongFromSmule;
            }
            else
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    label.Text = "\uF242";
                });

                try
                {
                    RecordingList oRecordingList = new RecordingList();
                    try
                    {
                        // A throw from GetRecording is reported as missing details. A null result
                        // passes this step and later throws inside the outer try, which reports it
                        // as a download failure.
                        oRecordingList = await Task.Run(() =>
                        {
                            return GetRecording(RecordingURL);
                        });
                    }
                    catch
                    {
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            label.Text = "\uF057";
                            label.TextColor = Color.Red;
                        });
                        return AppResources.FailedToGetRecordingDetails;
                    }
                    
                    // The recording's Type chooses between the video and audio extension picked
                    // earlier.
                    string saveAsExtension = oRecordingList.Type == "video" ? saveAsVideo : saveAsAudio;

                    string fileName = await Task.Run(() =>
                    {
                        // The name is built as title, underscore, key, extension. For example, "
                        // My Song " with key "k1" and ".mp3" gives "My Song_k1.mp3" before invalid
                        // characters are handled.
                        return Helper.MakeValidFileName(string.Format("{0}_{1}{2}", oRecordingList.Title.Trim(), oRecordingList.Key, saveAsExtension));
                    });

                    if (!isOverwriteExistingFile && downloader.IsFileExists(fileName))
                    {
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            label.Text = FontAwesome.FontAwesomeIcons.CheckCircle;
                            label.TextColor = Color.FromHex("#008000");
                        });
                        return string.Empty;
                    }
                    else
                    {
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            label.Text = "\uF241";
                        });

                        // The bytes are kept in memory. Tagging and saving happen in later steps.
                        var data = await Task.Run(() => 
                        {
                            return DownloadFileInternal(url, fileName);
                        });
                        if (data == null)
                        {
                            Device.BeginInvokeOnMainThread(() =>
                            {
                                label.Text = "\uF057";
                                label.TextColor = Color.Red;
                            });
                            return AppResources.DownloadFailed;
                        }
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            label.Text = "\uF085";
                        });

                        SongMetaData songMetaData = new SongMetaData();
                        songMetaData.lyrics = string.Empty;

                        // Cover art and tag data are gathered only for .mp3 and .mp4 targets. For
                        // an .m4a target the metadata stays mostly empty, and if tagging then
                        // fails the untagged bytes are saved.
                        if (saveAsExtension == ".mp3" || saveAsExtension == ".mp4")
                        {
                            songMetaData.coverData = await Task.Run(() => 
                            {
                                return httpClient.GetByteArrayAsync(oRecordingList.CoverUrl);
                            });
                            songMetaData.performers = oRecordingList.DuetPartnerName;
                            songMetaData.artist = oRecordingList.Artist;
                            songMetaData.songTitle = oRecordingList.Title;
                            songMetaData.createdDateTime = oRecordingList.CreatedAt.LocalDateTime;
                            songMetaData.totalListen = oRecordingList.Stats.TotalListens;
                            if (saveAsExtension == ".mp3")
                            {
                                // Lyrics are fetched only for MP3 output and only when the setting
                                // is on, so the extra page request is skipped otherwise.
                                if (Settings.SettingsEmbedLyricsInMp3)
                                {
                                    songMetaData.lyrics = await Task.Run(() =>
                                    {
                                        return GetSongLyrics(oRecordingList.WebUrl, oRecordingList.PerformanceKey, oRecordingList.ArrKey, oRecordingList.EnsembleType, oRecordingList.Seed, oRecordingList.SongInfoUrl == null ? string.Empty : oRecordingList.SongInfoUrl.ToString(), true);
                                    });
                                }
                            }
                        }

                        var taggedData = await Task.Run(() => 
                        {
                            // The output path is passed so TagLib can tell the format from its
                            // extension; nothing is written to that path at this step.
                            return SetMetaByURLMemory(data, downloader.GetOutputPath(fileName), songMetaData);
                        });
                        // Tagging failure is not fatal. The original bytes are saved instead.
                        if (taggedData == null)
                        {
                            taggedData = data;
                        }

                        if(App.gDevicePlatform == DevicePlatform.Android)
                        {
                            // On Android SDK 29 or higher the file goes through the downloader's
                            // media-store insert into Settings.DownloadLocation, not through a
                            // direct file write, and a local notification announces it.
                            if(App.gSdkVersion >= 29)
                            {
                                var memstream = new MemoryStream(taggedData);
                                downloader.InsertIntoMediaStore(fileName, memstream, songMetaData.songTitle, songMetaData.performers, Settings.DownloadLocation);
                                var notification = new NotificationRequest
                                {
                                    NotificationId = 100,
                                    Title = AppResources.DownloadCompleted,
                                    Description = fileName,
                                    ReturningData = fileName,
                                    Android = { ChannelId = "my_channel_01",}
                                };
                                NotificationCenter.Current.Show(notification);
                            }
                            else
                            {
                                // On older Android versions the bytes are written straight to the
                                // output path and the downloader shows the completion notice.
                                System.IO.File.WriteAllBytes(downloader.GetOutputPath(fileName), taggedData);
                                await Task.Run(() => 
                                {
                                    return downloader.NotifyDownloadCompleted(fileName, AppResources.DownloadCompleted);
                                });
                            }
                        }
                        else
                        {
                            // Other platforms write the file and show no notice.
                            System.IO.File.WriteAllBytes(downloader.GetOutputPath(fileName), taggedData);
                        }
                        
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            label.Text = FontAwesome.FontAwesomeIcons.CheckCircle;
                            label.TextColor = Color.FromHex("#008000");
                        });

                        // Each performance key is tracked only once while it stays in
                        // App.gDownloadedItem, so repeated downloads of one recording send a
                        // single tracking call. Its true or false result is ignored.
                        if (App.gDownloadedItem.Where(s => s == oRecordingList.PerformanceKey).Count() == 0)
                        {
                            App.gDownloadedItem.Add(oRecordingList.PerformanceKey);
                            await Task.Run(() => 
                            {
                                // A missing duet partner or song-info URL is sent as an empty
                                // string, so Track always gets non-null text for those fields.
                                return Track(Settings.MainSmuleID, 
                                    Settings.Email, 
                                    oRecordingList.Key, 
                                    oRecordingList.Title, 
                                    oRecordingList.Artist, 
                                    oRecordingList.Owner.Handle, 
                                    oRecordingList.Duet == null ? "" : oRecordingList.Duet.Handle, 
                                    oRecordingList.ArrKey, 
                                    oRecordingList.SongInfoUrl == null ? "" : oRecordingList.SongInfoUrl.ToString(), 
                                    oRecordingList.SongId, 
                                    oRecordingList.CoverUrl);
                            });
                        }

                        return string.Empty;
                    }
                }
                catch (UriFormatException ex)
                {
                    // A malformed URL is treated like a missing stream. The icon is reset for
                    // another try instead of showing the error glyph.
                    ex.ToString();
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        label.IsEnabled = true;
                        label.Text = FontAwesome.FontAwesomeIcons.Download;
                    });
                    return AppResources.PlaySongFromSmule;
                }
                catch (Exception ex)
                {
                    // Any other failure, including a null recording detail, shows the error glyph
                    // and returns the generic failure message.
                    ex.ToString();
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        label.Text = "\uF057";
                        label.TextColor = Color.Red;
                    });
                    return AppResources.DownloadFailed;
                }
            }
        }

        /// <summary>
        /// Asks the backend to fetch the source URL and return MP3 bytes named after fileName. The
        /// whole response body is taken as the file. It returns null on any request failure.
        /// </summary>
        public byte[] ConvertToMP3(string url, string fileName)
        {
            byte[] data = null;
            try
            {
                ConvertData convertData = new ConvertData();
                convertData.URL = url;
                convertData.FileName = fileName;
                string json = JsonConvert.SerializeObject(convertData);
                HttpWebRequest httpWebRequest = (HttpWebRequest)HttpWebRequest.Create("https://backend.example/api/ConvertToMp3Function?code=YOUR_FUNCTION_KEY");
                httpWebRequest.Method = "POST";
                httpWebRequest.ContentType = "application/json";
                Stream requestStream = httpWebRequest.GetRequestStream();
                byte[] buffer = Encoding.UTF8.GetBytes(json);
                requestStream.Write(buffer, 0, buffer.Length);
                requestStream.Close();
                using (HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse())
                {
                    using (MemoryStream memStream = new MemoryStream())
                    {
                        // The body is copied whole into memory, so the method returns only after
                        // the full conversion has arrived.
                        httpWebResponse.GetResponseStream().CopyTo(memStream);
                        data = memStream.ToArray();
                    }
                }
            }
            catch(Exception ex) 
            {
                ex.ToString();
            }
            return data;
        }

        /// <summary>
        /// Sends a HEAD request so the link is checked without downloading the body. It returns
        /// true only for a 200 OK answer, and false on timeout, any other status or any exception.
        /// </summary>
        public bool IsValidUrl(string url)
        {
            try
            {
                var request = WebRequest.Create(url);
                // After 5000 milliseconds the request throws, and the catch returns false.
                request.Timeout = 5000; // set the timeout to 5 seconds
                request.Method = "HEAD";

                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    return (response.StatusCode == HttpStatusCode.OK);
                }
            }
            catch (Exception ex)
            {
                ex.ToString();
                return false;
            }
        }

        /// <summary>
        /// Answers only whether a working stream URL exists for the key, and stores any newly found
        /// URL in App.gSongUrlList. It shares its lookup logic with GetValidSongURL.
        /// </summary>
        public bool IsValidSongURL(string performanceKey, string webUrl)
        {
            bool isURLValid = false;
            var songURL = App.gSongUrlList.Where(x => x.PerformanceKey == performanceKey).Select(x => x.SongUrl).FirstOrDefault();
            // A cached entry is checked with a live HEAD request, so even a cache hit costs one
            // network call. A dead link leads to a fresh scrape.
            if (string.IsNullOrEmpty(songURL) || !IsValidUrl(songURL))
            {
                string RecordingURL = string.Format("https://www.smule.com{0}", webUrl);
                // Blocks the calling thread until the scrape finishes, because this method is
                // synchronous.
                songURL = Task.Run(() =>
                {
                    return GetSongUrlAsync(RecordingURL);
                }).Result;
                if (!string.IsNullOrEmpty(songURL))
                {
                    var xSongUrl = new SongUrlCache();
                    xSongUrl.PerformanceKey = performanceKey;
                    xSongUrl.SongUrl = songURL;
                    // New URLs are appended. Lookups take the first entry whose key matches.
                    App.gSongUrlList.Add(xSongUrl);
                    isURLValid = true;
                }
                else
                {
                    isURLValid = false;
                }
            }
            else
            {
                isURLValid = true;
            }
            return isURLValid;
        }

        /// <summary>
        /// Returns the cached stream URL if it still answers 200 OK. Otherwise it scrapes a new one
        /// and caches it. It returns an empty string when no URL can be found.
        /// </summary>
        public string GetValidSongURL(string performanceKey, string webUrl)
        {
            string songURL = string.Empty;
            var tempURL = App.gSongUrlList.Where(x => x.PerformanceKey == performanceKey).Select(x => x.SongUrl).FirstOrDefault();
            // The check and the fallback match IsValidSongURL, but here the URL itself is
            // returned, for Download_Clicked to use.
            if (string.IsNullOrEmpty(tempURL) || !IsValidUrl(tempURL))
            {
                string RecordingURL = string.Format("https://www.smule.com{0}", webUrl);
                tempURL = Task.Run(() =>
                {
                    return GetSongUrlAsync(RecordingURL);
                }).Result;
                if (!string.IsNullOrEmpty(tempURL))
                {
                    var xSongUrl = new SongUrlCache();
                    xSongUrl.PerformanceKey = performanceKey;
                    xSongUrl.SongUrl = tempURL;
                    App.gSongUrlList.Add(xSongUrl);
                    songURL = tempURL;
                }
            }
            else
            {
                songURL = tempURL;
            }
            return songURL;
        }

        /// <summary>
        /// Asks the backend how often a performance has been downloaded. A reply starting with
        /// "COUNT:" gives true, with the number as text in ReturnValue. For example, "\"COUNT: 5\""
        /// yields "5". Other replies give false, with the body text.
        /// </summary>
        public bool GetDownloaded(string performanceKey, out string ReturnValue)
        {
            try
            {
                DownloadedData downloadedData = new DownloadedData();
                downloadedData.PerformanceKey = performanceKey;
                string json = JsonConvert.SerializeObject(downloadedData);
                string strReturn = string.Empty;
                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create("https://backend.example/api/DownloadedFunction?code=YOUR_FUNCTION_KEY");
                httpWebRequest.Method = "POST";
                httpWebRequest.ContentType = "application/json";
                Stream requestStream = httpWebRequest.GetRequestStream();
                byte[] buffer = Encoding.UTF8.GetBytes(json);
                requestStream.Write(buffer, 0, buffer.Length);
                requestStream.Close();
                using (HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse())
                {
                    using (Stream stream = httpWebResponse.GetResponseStream())
                    {
                        using (StreamReader streamReader = new StreamReader(stream))
                        {
                            strReturn = streamReader.ReadToEnd().Replace("\"", "");
                        }
                    }
                    if (strReturn.StartsWith("COUNT:"))
                    {
                        string DownloadedCount = strReturn.Replace("COUNT:", "").Trim();
                        ReturnValue = DownloadedCount;
                        return true;
                    }
                    else
                    {
                        ReturnValue = strReturn;
                        return false;
                    }
                }
            }
            catch (Exception e) 
            {
                e.ToString();
                ReturnValue = "EXCEPTION_ERROR:" + e.Message;
                return false;
            }
        }

        /// <summary>
        /// Opens the URI in the browser the platform prefers. Failures are swallowed, so the caller
        /// gets no sign that nothing opened.
        /// </summary>
        public async Task OpenBrowser(Uri uri)
        {
            try
            {
                //https://docs.microsoft.com/en-us/xamarin/essentials/browser?context=xamarin%2Fxamarin-forms&tabs=android
                await Browser.OpenAsync(uri, BrowserLaunchMode.SystemPreferred);
            }
            catch (Exception ex)
            {
                ex.ToString();
            }
        }

        /// <summary>
        /// webUrl must be a site-relative path starting with "/", because it is appended directly
        /// to the site root. A malformed result makes Uri throw, and that error is swallowed like
        /// the others.
        /// </summary>
        public async Task OpenBrowserWebUrl(string webUrl)
        {
            try
            {
                //https://docs.microsoft.com/en-us/xamarin/essentials/browser?context=xamarin%2Fxamarin-forms&tabs=android
                await Browser.OpenAsync(new Uri(string.Format("https://www.smule.com{0}", webUrl)), BrowserLaunchMode.SystemPreferred);
            }
            catch (Exception ex)
            {
                ex.ToString();
            }
        }
    }
}
