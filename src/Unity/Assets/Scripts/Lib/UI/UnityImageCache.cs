/*
 * Caches downloaded images on disk, keyed by a SHA-1 hash of the URL, as a raw image file plus a
 * JSON meta file holding the ETag, Last-Modified and fetch time. GetTexture serves from disk while
 * the meta is younger than maxAge. Otherwise it registers a single download per URL in _inflight,
 * and concurrent callers for that URL await the same completion source. DownloadAndCache
 * revalidates with conditional headers, rewrites the files on success, and falls back to the
 * cached file or null on failure. It removes the in-flight entry in its finally block.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Cysharp.Threading.Tasks;
using IZ.Core.Contexts;
using IZ.Core.Utils;
using UnityEngine;
using UnityEngine.Networking;

namespace Lib.UI
{
    /// <summary>
    /// Marked serializable so JsonUtility can read and write it as the .json file stored next to
    /// each cached image.
    /// </summary>
    [Serializable]
    public class UnityImageMeta
    {
        public string etag;
        public string lastModified;
        /// <summary>
        /// IsFresh compares this against maxAge, and TryTouchMetaFetched resets it after a 304
        /// response.
        /// </summary>
        public long fetchedUnix; // UTC unix seconds
    }

    public static class UnityImageCache
    {
        /// <summary>
        /// One directory holds every URL's pair of files. ClearCache can delete it whole, and
        /// EnsureCacheDir recreates it.
        /// </summary>
        static readonly string _cacheDir = System.IO.Path.Combine(Application.persistentDataPath, "cache", "images");
        
        /// <summary>
        /// An entry lives from the TryAdd in GetTexture until the finally block of
        /// DownloadAndCache. Every waiter receives the same Texture2D instance or the same
        /// exception.
        /// </summary>
        static readonly ConcurrentDictionary<string, UniTaskCompletionSource<Texture2D>>
            _inflight = new();

        /// <summary>
        /// Returns null for a blank URL, for a failed fetch with nothing cached, and for bytes that
        /// do not decode. maxAge defaults to seven days.
        /// </summary>
        public static async UniTask<Texture2D> GetTexture(IZContext context, string url, TimeSpan? maxAge = null,
            bool linear = false)
        {
            if (string.IsNullOrWhiteSpace(url)) return null;
            maxAge ??= TimeSpan.FromDays(7);

            EnsureCacheDir();
            var basePath = CacheBasePathFor(url);
            var imgPath = basePath + ".png";
            var metaPath = basePath + ".json";

            // A fresh file skips both the network and the in-flight map; each such call decodes
            // its own texture.
            if (System.IO.File.Exists(imgPath) && IsFresh(metaPath, maxAge))
                return LoadTextureFromDisk(context, imgPath, linear);

            // If TryAdd loses a race because another caller registered between the lookup and the
            // add, the loop repeats and joins that caller's download.
            while (true)
            {
                if (_inflight.TryGetValue(url, out var otherTcs))
                {
                    ZContexts.Debug(context.Log, "[IMG-CACHE] join in-flight download for {fp}", metaPath);
                    var joined = await otherTcs.Task;
                    ZContexts.Debug(context.Log, "[IMG-CACHE] finished in-flight download for {fp}", metaPath);
                    return joined;
                }

                var tcs = new UniTaskCompletionSource<Texture2D>();
                if (!_inflight.TryAdd(url, tcs)) continue;
                ZContexts.Debug(context.Log, "[IMG-CACHE] start new download for {fp}", metaPath);
                // The download runs unobserved, and its result reaches callers only through tcs.
                DownloadAndCache(context, url, imgPath, metaPath, maxAge.Value, linear, tcs).Forget();

                var fresh = await tcs.Task;
                ZContexts.Debug(context.Log, "[IMG-CACHE] finished new download for {fp}", metaPath);
                return fresh;
            }
        }

        static async UniTaskVoid DownloadAndCache(IZContext context, string url, string imgPath, string metaPath,
            TimeSpan maxAge, bool linear, UniTaskCompletionSource<Texture2D> tcs)
        {
            try
            {
                // This is checked again because another download may have written fresh meta
                // between the caller's own check and its registration.
                if (System.IO.File.Exists(imgPath) && IsFresh(metaPath, maxAge))
                {
                    var cachedTex = LoadTextureFromDisk(context, imgPath, linear);
                    tcs.TrySetResult(cachedTex);
                    return;
                }
                ZContexts.Debug(context.Log, "[IMG-CACHE] checking for {fp}", metaPath);
                // Try to read etag/last-modified from the meta file
                string etag = null, lastModified = null;
                // A missing or unreadable meta file just leaves both headers unset, so the request
                // becomes unconditional.
                if (System.IO.File.Exists(metaPath))
                {
                    try
                    {
                        var json = await ZFile.ReadAllTextAsync(metaPath);
                        var meta = JsonUtility.FromJson<UnityImageMeta>(json);
                        etag = string.IsNullOrEmpty(meta.etag) ? null : meta.etag;
                        lastModified = string.IsNullOrEmpty(meta.lastModified) ? null : meta.lastModified;
                    }
                    catch (Exception ex)
                    {
                        ZContexts.Warning(context.Log, ex, "[IMG-CACHE] failed to read from meta {fp}", metaPath);
                    }
                }

                using var req = UnityWebRequestTexture.GetTexture(url, true);
                // The conditional headers let the server answer 304 when the image has not
                // changed, avoiding a full download.
                if (!string.IsNullOrEmpty(etag))
                    req.SetRequestHeader("If-None-Match", etag);
                if (!string.IsNullOrEmpty(lastModified))
                    req.SetRequestHeader("If-Modified-Since", lastModified);

                var sw = Stopwatch.StartNew();
                try
                {
                    // Non-success results can surface as a thrown exception here. That is why 304
                    // is handled both in this catch and again after it.
                    await req.SendWebRequest().ToUniTask();
                }
                catch (UnityWebRequestException ex)
                {
                    // Treat 304 as success; otherwise fall back to cache
                    if (req.responseCode == (long)HttpStatusCode.NotModified)
                    {
                        if (!System.IO.File.Exists(imgPath))
                            ZContexts.Warning(context.Log, ex,
                                "[IMG-CACHE] Got 304, but no cache exists {err}", req.downloadHandler.error);
                    }
                    else
                        ZContexts.Warning(context.Log, ex, "[IMG-CACHE] Failed to download image because {err}", req.downloadHandler.error);

                    // Any failed request falls back to the cached bytes, even if they are stale;
                    // without a cached file the result is null.
                    var tex = System.IO.File.Exists(imgPath) ? LoadTextureFromDisk(context, imgPath, linear) : null;
                    tcs.TrySetResult(tex);
                    return;
                }
                catch (Exception ex)
                {
                    ZContexts.Warning(context.Log, ex,
                        "[IMG-CACHE] Failed to download image");

                    var tex = System.IO.File.Exists(imgPath) ? LoadTextureFromDisk(context, imgPath, linear) : null;
                    tcs.TrySetResult(tex);
                    return;
                }

                ZContexts.Debug(context.Log, "[IMG-CACHE] loaded image from {url} in {time}ms", url, sw.ElapsedMilliseconds);

                var isError = req.result is UnityWebRequest.Result.ConnectionError or UnityWebRequest.Result.ProtocolError;
                // A 304 with no cached image misses this branch and the 2xx branch. It ends at the
                // final warning with a null result.
                if (!isError && req.responseCode == (long)HttpStatusCode.NotModified && System.IO.File.Exists(imgPath))
                {
                    // 304 Not Modified - nothing to replace; load cached
                    TryTouchMetaFetched(metaPath);
                    var cachedTex = LoadTextureFromDisk(context, imgPath, linear);
                    tcs.TrySetResult(cachedTex);
                    ZContexts.Debug(context.Log, "[IMG-CACHE] set result image from {url} in {time}ms", url, sw.ElapsedMilliseconds);
                    return;
                }

                if (!isError && req.responseCode is >= 200 and < 300)
                {
                    ZContexts.Debug(context.Log, "[IMG-CACHE] not error image from {url} in {time}ms", url, sw.ElapsedMilliseconds);
                    // Save bytes + meta
                    try
                    {
                        // The bytes are stored as received, whatever their format; the .png
                        // extension does not imply a conversion.
                        var bytes = req.downloadHandler.data;
                        if (bytes == null || bytes.Length == 0)
                        {
                            ZContexts.Warning(context.Log, "[IMG-CACHE] Empty download for {0}", url);
                            var cachedTex = System.IO.File.Exists(imgPath) ? LoadTextureFromDisk(context, imgPath, linear) : null;
                            tcs.TrySetResult(cachedTex);
                            return;
                        }

                        ZContexts.Debug(context.Log, "[IMG-CACHE] write all from {url} in {time}ms", url, sw.ElapsedMilliseconds);
                        // The image is written before the meta. If the meta write fails, the old
                        // or missing meta keeps the entry stale, so it is fetched again.
                        await ZFile.WriteAllBytesAsync(imgPath, bytes);
                        ZContexts.Debug(context.Log, "[IMG-CACHE] wrote all from {url} in {time}ms", url, sw.ElapsedMilliseconds);
                        var newMeta = new UnityImageMeta
                        {
                            etag = req.GetResponseHeader("ETag"),
                            lastModified = req.GetResponseHeader("Last-Modified"),
                            fetchedUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
                        };
                        ZContexts.Debug(context.Log, "[IMG-CACHE] writing meta image from {url} in {time}ms", url, sw.ElapsedMilliseconds);
                        await ZFile.WriteAllTextAsync(metaPath, JsonUtility.ToJson(newMeta));
                        ZContexts.Debug(context.Log, "[IMG-CACHE] wrote meta image from {url} in {time}ms", url, sw.ElapsedMilliseconds);
                        // Upload from the bytes we already have (faster than reading again, and avoids dup decode)
                        var newTex = LoadTextureFromBytes(bytes, linear);
                        if (newTex == null) System.IO.File.Delete(metaPath);       // not an image: fetched again next time
                        ZContexts.Debug(context.Log, "[IMG-CACHE] loaded bytes from {url} in {time}ms", url, sw.ElapsedMilliseconds);
                        tcs.TrySetResult(newTex);
                        ZContexts.Debug(context.Log, "[IMG-CACHE] set result {url} in {time}ms", url, sw.ElapsedMilliseconds);
                        return;
                    }
                    catch (Exception ex)
                    {
                        // Both write failures and decode failures land here.
                        ZContexts.Warning(context.Log, "[IMG-CACHE] Failed to save image/meta: {msg}", ex.Message);
                        // Fall back to network texture if cache write failed
                        try
                        {
                            // A second decode straight from the download handler. If it throws,
                            // the result is null.
                            var tex = DownloadHandlerTexture.GetContent(req);
                            tcs.TrySetResult(tex);
                            return;
                        }
                        catch
                        {
                            tcs.TrySetResult(null);
                            return;
                        }
                    }
                }

                // Error path: use cached file if present
                if (System.IO.File.Exists(imgPath))
                {
                    ZContexts.Warning(context.Log, "[IMG-CACHE] Network error {code} ({err}). Using cached file.",
                        req.responseCode, req.error);

                    var cachedTex = LoadTextureFromDisk(context, imgPath, linear);
                    tcs.TrySetResult(cachedTex);
                    return;
                }

                ZContexts.Warning(context.Log, "[IMG-CACHE] Could not fetch image: {url} | {code} {err}", url, req.responseCode, req.error);
                tcs.TrySetResult(null);
            }
            catch (Exception e)
            {
                ZContexts.Warning(context.Log, e, "[IMG-CACHE] EXCEPTION image from {url} in {time}ms", url);
                // Unexpected exceptions are passed to every waiter, so the awaiting GetTexture
                // calls throw.
                tcs.TrySetException(e);
            }
            finally
            {
                // Removal happens after the result is set. A caller arriving in between joins the
                // already completed task and gets the same texture.
                _inflight.TryRemove(url, out _);
            }
        }

        /// <summary>Nukes a single URL (both .png + .json) or entire cache dir.</summary>
        public static void ClearCache(string url = null)
        {
            // A null or empty URL deletes the whole directory. Downloads already in flight are not
            // affected.
            if (string.IsNullOrEmpty(url))
            {
                if (System.IO.Directory.Exists(_cacheDir)) System.IO.Directory.Delete(_cacheDir, recursive: true);
                return;
            }

            var basePath = CacheBasePathFor(url);
            TryDelete(basePath + ".png");
            TryDelete(basePath + ".json");
        }

        /// <summary>
        /// Missing or unreadable meta and a negative age (fetch time in the future) all count as
        /// stale. Example: with seven days, 604800 seconds, an entry fetched 604801 seconds ago is
        /// stale.
        /// </summary>
        static bool IsFresh(string metaPath, TimeSpan? maxAge)
        {
            if (maxAge == null || !System.IO.File.Exists(metaPath)) return false;
            try
            {
                var meta = JsonUtility.FromJson<UnityImageMeta>(System.IO.File.ReadAllText(metaPath));
                var age = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - meta.fetchedUnix;
                return age >= 0 && age <= (long)maxAge.Value.TotalSeconds;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Failures are ignored; the entry then simply stays stale and is revalidated on the next
        /// call.
        /// </summary>
        static void TryTouchMetaFetched(string metaPath)
        {
            try
            {
                if (!System.IO.File.Exists(metaPath)) return;
                var meta = JsonUtility.FromJson<UnityImageMeta>(System.IO.File.ReadAllText(metaPath));
                meta.fetchedUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                System.IO.File.WriteAllText(metaPath, JsonUtility.ToJson(meta));
            }
            catch
            {
            }
        }

        static void EnsureCacheDir()
        {
            if (!System.IO.Directory.Exists(_cacheDir)) System.IO.Directory.CreateDirectory(_cacheDir);
        }

        /// <summary>
        /// The UTF-8 URL is hashed to 40 lowercase hex characters, so the same URL always maps to
        /// the same pair of files. URLs differing only in their query string get separate entries.
        /// </summary>
        static string CacheBasePathFor(string url)
        {
            using var sha1 = SHA1.Create();
            var hash = sha1.ComputeHash(Encoding.UTF8.GetBytes(url));
            var hex = BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
            return System.IO.Path.Combine(_cacheDir, hex);
        }

        /// <summary>
        /// A read failure is logged and returns null. A decode failure returns null from
        /// LoadTextureFromBytes without logging.
        /// </summary>
        static Texture2D LoadTextureFromDisk(IZContext context, string path, bool linear)
        {
            try
            {
                var bytes = System.IO.File.ReadAllBytes(path);
                return LoadTextureFromBytes(bytes, linear);
            }
            catch (Exception ex)
            {
                ZContexts.Warning(context.Log, "[IMG-CACHE] Failed reading cached image: {msg}", ex.Message);
                return null;
            }
        }

        static Texture2D LoadTextureFromBytes(byte[] bytes, bool linear)
        {
            // 2x2 is Unity's canonical placeholder for LoadImage; it auto-resizes on success.
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, mipChain: true, linear: linear);

            // Keeping the texture readable here leaves the pixels on the CPU until Apply below
            // builds the mipmaps.
            if (!tex.LoadImage(bytes, markNonReadable: false))
            {
                // Decode failed - don't leak a half-initialised empty texture.
                UnityEngine.Object.Destroy(tex);
                return null;
            }

            // Trilinear filtering blends between the generated mip levels, and clamping stops edge
            // pixels wrapping to the opposite side.
            tex.filterMode = FilterMode.Trilinear;
            tex.wrapMode = TextureWrapMode.Clamp;

            // Generate mipmaps from the decoded pixels and push to GPU.
            tex.Apply(updateMipmaps: true, makeNoLongerReadable: true);
            return tex;
        }

        /// <summary>
        /// Errors such as a locked file are swallowed, so clearing a single URL does not throw.
        /// </summary>
        static void TryDelete(string path)
        {
            try
            {
                if (System.IO.File.Exists(path)) System.IO.File.Delete(path);
            }
            catch
            {
            }
        }
    }
}
