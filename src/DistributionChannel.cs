/*
 * Downloads and checks the signed release catalog in two stages. A small signed pointer file is
 * fetched first; its RSA signature is verified and its fields are range-checked. The pointer then
 * names a gzip manifest together with its exact size, hash and signature; that manifest comes from
 * the cache or the network, and is checked, unpacked and verified against the pointer. Every
 * download goes through Get, which allows only HTTPS, wraps GetOnce in LauncherNetwork.Retry and
 * caps the body size. Releases fetched from the default address with the default key are also
 * handed to PeerRuntime.Remember.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Cache;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

internal static class DistributionChannel {
    internal const string IndexFile = "preview-v2.json";

    /// <summary>
    /// Fetch and FetchNews refuse to run unless both the base address and the key are non-empty.
    /// </summary>
    public static bool Configured { get { return BaseAddress.Length>0 && PublicKey.Length>0; } }

    /// <summary>
    /// Copies the stream in 128 KiB chunks and checks for cancellation after each read. A body of
    /// exactly maximum bytes is accepted; for example, with maximum 65536, any non-empty read after
    /// 65536 bytes throws.
    /// </summary>
    static byte[] Read(Stream stream,int maximum,CancellationToken stop) {
        using(var output=new MemoryStream()) {
            byte[] buffer=new byte[131072]; int n;
            while((n=stream.Read(buffer,0,buffer.Length))>0) {
                stop.ThrowIfCancellationRequested();
                if(output.Length+n>maximum) throw new IOException("Каталог обновления превышает допустимый размер.");
                output.Write(buffer,0,n);
            }
            return output.ToArray();
        }
    }
    static byte[] Get(Uri url,int maximum,CancellationToken stop,int timeout=30000) {
        if(url.Scheme!="https") throw new IOException("Каталог должен загружаться через HTTPS.");
        // SecurityProtocol is a process-wide setting, so this also restricts every other request
        // in the process to TLS 1.2.
        System.Net.ServicePointManager.SecurityProtocol=System.Net.SecurityProtocolType.Tls12;
        return LauncherNetwork.Retry("collection/catalog",stop,()=>GetOnce(url,maximum,stop,timeout));
    }
    static byte[] GetOnce(Uri url,int maximum,CancellationToken stop,int timeout) {
        // A second attempt happens only when the first fails with a WebException that
        // AccessClient.Expired reports for this url. Any other failure, and any failure on the
        // second attempt, is rethrown.
        for(int attempt=0;attempt<2;attempt++) {
            var request=(HttpWebRequest)WebRequest.Create(url);
            // With redirects and decompression off, the bytes counted against maximum are exactly
            // what this URL returned; an encoded body is rejected below.
            request.Proxy=null; request.AllowAutoRedirect=false; request.AutomaticDecompression=DecompressionMethods.None;
            request.Timeout=timeout; request.ReadWriteTimeout=timeout; request.UserAgent="WelbeLio/2.3";
            request.CachePolicy=new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
            AccessClient.Attach(request,stop);
            try{
                // Aborting the request on cancellation unblocks GetResponse and the reads in Read.
                using(var registration=stop.Register(request.Abort))
                using(var response=(HttpWebResponse)request.GetResponse()) {
                    // ContentLength is -1 when the server sends no length, which passes this
                    // check; Read still enforces the cap while copying.
                    if(response.StatusCode!=HttpStatusCode.OK || response.ContentLength>maximum || !string.IsNullOrEmpty(response.ContentEncoding))
                        throw new IOException("Не удалось получить каталог обновления.");
                    using(var stream=response.GetResponseStream()) return Read(stream,maximum,stop);
                }
            }catch(WebException ex){
                // A request aborted by cancellation surfaces as a WebException, so cancellation is
                // reported first.
                stop.ThrowIfCancellationRequested();
                if(attempt!=0 || !AccessClient.Expired(ex,url)) throw;
            }
        }
        throw new IOException("Не удалось получить каталог обновления.");
    }
    internal static byte[] FetchNews(CancellationToken stop) { 
        if(!Configured) throw new IOException("Раздача ещё не подключена.");
        return Get(new Uri("https://updates.example/velrelix-news/preview-v2.json"),65536,stop,8000);
    }
    static readonly DistributionManifestCache ManifestCache=new DistributionManifestCache(DistributionManifestCache.DefaultMaximumBytes);
    public static readonly string BaseAddress="https://updates.example/velrelix-release/";
    public static readonly string PublicKey="<RSAKeyValue><Modulus>qGzeqd0kicP/EWaDSk1yXRSDIaYrEti4Ru0NOzErVt3VP4vxyJ7skhVhR1gqTo//4M48mmgie9qBN5P8WHxu/F13YmHKN1QmcNzoGW7CmfSVXmWBcIbxfkVf49Xt7QP3/B+gqC7Wi/wEZlcVyZ+txgJJRdBXV7A6AKYmAL0KIW1LSx8/Q3lM3i3wOHTDCdwhlOl3uK62yQyUdsv7LKSmv7IT3PkQUYLWRGmKAtO//tCPeXR2c+cqJzNhB9yEitMmD7qnI7M4D/5R54aWd4DhiF8GFC80P9BudcefUVhs4HMAn57eHndACRwvO2Ut8BtgcRdsFCv9/NFK+wPF1tBmvf+pyHqFZOBqMhWGtJ4LxCIuxZIX+f8a7mXesLZNhO8qaHI/qcHxEtzNXI9sw8TwcJbQ3vVJeG9Udl+SMrS9fvvRkEHAv6l0RSyc3tW4Z2ztgdNFiFPK7AdWTL0/z2Ehs38Blbw4PpZkT9BgJL0JIUU/nQjPX9IfFJckU44D7wA7</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

    public static DistributionRelease Fetch(string root,CancellationToken stop) {
        if(!Configured) throw new IOException("Тестовая раздача ещё не подключена. Сервер ожидает настройки доступа.");
        return Fetch(new Uri(BaseAddress),PublicKey,root,stop);
    }
    internal static PeerCatalog FetchPeerCatalog(string root,CancellationToken stop) {
        return FetchCatalog(new Uri(BaseAddress),PublicKey,root,stop,(url,maximum,cancel)=>Get(url,maximum,cancel),ManifestCache);
    }
    internal static DistributionRelease Fetch(Uri address,string key,string root,CancellationToken stop) {
        var catalog=FetchCatalog(address,key,root,stop,(url,maximum,cancel)=>Get(url,maximum,cancel),ManifestCache);
        // Only the default address and key are remembered for peers, so a catalog signed by
        // another key never reaches PeerRuntime.
        if(address.AbsoluteUri==BaseAddress && key==PublicKey)
            PeerRuntime.Remember(root,catalog.Envelope,catalog.Compressed,catalog.Index,catalog.Release);
        return catalog.Release;
    }
    internal static PeerCatalog FetchCatalog(Uri address,string key,string root,CancellationToken stop,Func<Uri,int,CancellationToken,byte[]> get,DistributionManifestCache cache) {
        // The address must end in a slash because relative Uri resolution replaces the last
        // segment: a base ending "/release/" plus IndexFile gives "/release/preview-v2.json", but
        // a base ending "/release" would drop "release".
        if(!address.AbsolutePath.EndsWith("/") || address.Query!="" || address.Fragment!="") throw new IOException("Неверный адрес раздачи.");
        byte[] envelopeBytes=get(new Uri(address,IndexFile),65536,stop);
        var index=DecodeIndex(envelopeBytes,key);
        // The download cap is the signed CompressedBytes. It fits in an int because DecodeIndex
        // limits it to 201326592 (192 MiB).
        byte[] compressed=cache.Read(index,stop,()=>get(new Uri(address,index.Manifest),checked((int)index.CompressedBytes),stop));
        var release=DecodeRelease(index,compressed,key,root,stop);
        return new PeerCatalog{Kind="velrelix",Root=root,CatalogHash=index.ManifestHash,Index=index,Release=release,Envelope=envelopeBytes,Compressed=compressed};
    }
    internal static DistributionIndex DecodeIndex(byte[] envelopeBytes,string key) {
        if(envelopeBytes.Length>65536) throw new IOException("Слишком большой указатель версии.");
        var envelope=DistributionProtocol.Json.Deserialize<DistributionEnvelope>(Encoding.UTF8.GetString(envelopeBytes));
        if(envelope==null || envelope.Payload==null || envelope.Signature==null) throw new IOException("Повреждён указатель версии.");
        // The signature covers the raw payload bytes, and it is checked before the payload is
        // parsed as JSON. Malformed Base64 throws FormatException here.
        byte[] payload=Convert.FromBase64String(envelope.Payload), signature=Convert.FromBase64String(envelope.Signature);
        using(var rsa=new RSACryptoServiceProvider()) {
            rsa.PersistKeyInCsp=false; rsa.FromXmlString(key);
            if(!rsa.VerifyData(payload,CryptoConfig.MapNameToOID("SHA256"),signature))
                throw new IOException("Подпись указателя версии не прошла проверку.");
        }
        var index=DistributionProtocol.Json.Deserialize<DistributionIndex>(Encoding.UTF8.GetString(payload));
        // The manifest path must have the form releases/<1–64 letters, digits, dots, underscores
        // or hyphens>/manifest.json.gz, so it cannot contain a slash, query or scheme that would
        // resolve outside the base address.
        if(index==null || index.Format!=1 || index.Product!="WELBELIO" || index.Channel!="preview" || index.Sequence<1 ||
            index.CompressedBytes<1 || index.CompressedBytes>201326592L || index.PlainBytes<1 || index.PlainBytes>DistributionProtocol.MaxManifest ||
            !DistributionProtocol.Digest(index.ManifestHash) || !Regex.IsMatch(index.Manifest??"","^releases/[A-Za-z0-9._-]{1,64}/manifest\\.json\\.gz$"))
            throw new IOException("Неверный каталог тестовой версии.");
        ReleaseNews.Validate(index);
        CollectionRelease.Validate(index);
        return index;
    }
    internal static DistributionRelease DecodeRelease(DistributionIndex index,byte[] compressed,string key,string root,CancellationToken stop) {
        // Length and hash are matched against the signed pointer before decompression, so only the
        // expected bytes are ever unpacked.
        if(compressed.LongLength!=index.CompressedBytes || DistributionProtocol.Hash(compressed)!=index.ManifestHash)
            throw new IOException("Каталог загружен с ошибкой.");
        byte[] manifestBytes;
        using(var input=new MemoryStream(compressed)) using(var zip=new GZipStream(input,CompressionMode.Decompress))
            manifestBytes=Read(zip,checked((int)index.PlainBytes),stop);
        if(manifestBytes.LongLength!=index.PlainBytes) throw new IOException("Неполный каталог обновления.");
        var release=DistributionProtocol.Verify(manifestBytes,Convert.FromBase64String(index.ManifestSignature),key,root);
        // The pointer and the manifest are signed separately, so this ties them to the same
        // version and sequence.
        if(release.Version!=index.Version || release.Sequence!=index.Sequence) throw new IOException("Указатель и каталог относятся к разным версиям.");
        CollectionRelease.VerifyContent(index,release);
        // A sequence equal to the latest recorded for root is accepted; only a lower one is
        // refused.
        if(release.Sequence<DistributionUpdate.LatestSequence(root)) throw new IOException("На сервере более старая версия. Автоматическая замена остановлена.");
        return release;
    }
}
