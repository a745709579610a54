/*
 * Serves a PNG from a local HttpListener on a free loopback port and checks how
 * UnityImageCache.GetTexture downloads it, keeps it on disk and revalidates it. Serve records each
 * request's path and If-None-Match header. It answers 304 when the tag "v1" is sent and 404 for
 * missing.png, delays slow.png by 300 ms, and otherwise returns the PNG with ETag "v1". The
 * constructor and Dispose both clear the cache, so each test starts with an empty disk cache.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using IZ.Core.Contexts;
using Lib.UI;
using Serilog;
using UnityEngine;
using Xunit;

namespace Chordzy.Unity.Tests;

public sealed class UnityImageCacheTests : IDisposable
{
    readonly HttpListener _server = new();
    readonly string _base;
    readonly byte[] _png;
    readonly List<string> _requests = new();
    readonly ZContext _context = new(new ZApp("http://localhost", "http://localhost/api", ".", new LoggerConfiguration().CreateLogger()));

    public UnityImageCacheTests()
    {
        var texture = new Texture2D(3, 2);
        // A 3×2 RGBA texture has 24 bytes, filled with 0, 10, …, 230, which all fit a byte.
        for (int i = 0; i < texture.rawData.Length; i++) texture.rawData[i] = (byte)(i * 10);
        _png = texture.EncodeToPNG();
        // Binding port 0 gets a free port from the OS; the probe is stopped so HttpListener can
        // bind that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _base = $"http://127.0.0.1:{port}/";
        _server.Prefixes.Add(_base);
        _server.Start();
        // Not awaited. The loop ends when Stop makes GetContextAsync throw.
        _ = Serve();
        UnityImageCache.ClearCache();
    }

    async Task Serve()
    {
        while (_server.IsListening)
        {
            HttpListenerContext call;
            try { call = await _server.GetContextAsync(); }
            catch (Exception) { return; }
            // The record holds the path and the header; it ends in a space when no If-None-Match
            // was sent, as in "/a.png ".
            lock (_requests) _requests.Add(call.Request.Url!.AbsolutePath + " " + call.Request.Headers["If-None-Match"]);
            if (call.Request.Url.AbsolutePath == "/slow.png") await Task.Delay(300);
            if (call.Request.Url.AbsolutePath == "/missing.png") call.Response.StatusCode = 404;
            else if (call.Request.Headers["If-None-Match"] == "\"v1\"") call.Response.StatusCode = 304;
            else
            {
                call.Response.Headers["ETag"] = "\"v1\"";
                await call.Response.OutputStream.WriteAsync(_png);
            }
            call.Response.Close();
        }
    }

    public void Dispose()
    {
        _server.Stop();
        UnityImageCache.ClearCache();
    }

    [Fact]
    public async Task DownloadsOnceServesFromDiskAndRevalidatesWithTheETag()
    {
        var first = await UnityImageCache.GetTexture(_context, _base + "a.png");
        Assert.Equal((3, 2), (first.width, first.height));
        Assert.Equal(Enumerable.Range(0, 24).Select(i => (byte)(i * 10)), first.rawData);

        // The second call is served from disk: the request list still holds only the first
        // download.
        var second = await UnityImageCache.GetTexture(_context, _base + "a.png");
        Assert.Equal(first.rawData, second.rawData);
        Assert.Equal(["/a.png "], _requests);

        // A negative maximum age makes the stored copy stale at once, so the request sends the
        // ETag. The 304 reply keeps the cached bytes.
        var stale = await UnityImageCache.GetTexture(_context, _base + "a.png", TimeSpan.FromSeconds(-1));
        Assert.Equal(first.rawData, stale.rawData);
        Assert.Equal(["/a.png ", "/a.png \"v1\""], _requests);

        var cacheDir = Path.Combine(Application.persistentDataPath, "cache", "images");
        // The one cached URL leaves two files. Clearing by URL removes both, and clearing
        // everything removes the directory.
        Assert.Equal(2, Directory.GetFiles(cacheDir).Length);
        UnityImageCache.ClearCache(_base + "a.png");
        Assert.Empty(Directory.GetFiles(cacheDir));
        UnityImageCache.ClearCache();
        Assert.False(Directory.Exists(cacheDir));
    }

    [Fact]
    public async Task ConcurrentCallsShareOneDownloadAndFailuresGiveNothing()
    {
        // Both calls start before slow.png answers. They get the same Texture2D instance from a
        // single request.
        var both = await Task.WhenAll(
            UnityImageCache.GetTexture(_context, _base + "slow.png").AsTask(),
            UnityImageCache.GetTexture(_context, _base + "slow.png").AsTask());
        Assert.Same(both[0], both[1]);
        Assert.Single(_requests);

        // A 404, a blank URL and a closed port each give null rather than an exception.
        Assert.Null(await UnityImageCache.GetTexture(_context, _base + "missing.png"));
        Assert.Null(await UnityImageCache.GetTexture(_context, " "));
        Assert.Null(await UnityImageCache.GetTexture(_context, "http://127.0.0.1:1/closed.png"));
    }
}
