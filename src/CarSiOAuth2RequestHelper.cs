/*
 * Fetches and decrypts a CarSi user's attributes for the grant validator. GetUserInfoAsync first
 * gets an access token from GetTokenAsync, which exchanges the code at the remote /api/token
 * endpoint and caches the token for 40 minutes per client id and code. It then calls /api/resource
 * with that token. When the answer holds both carsi-affiliation and carsi-persistent-uid, each
 * value is RSA-decrypted with the key read from PrivateKeyPath; otherwise an empty dictionary
 * comes back.
 */
using Microsoft.Extensions.Caching.Distributed;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Volo.Abp.Caching;

namespace IxvoLio.Abp.IdentityServer.CarSiOAuth2;

public class CarSiOAuth2RequestHelper
{
    private static async Task<string> GetTokenAsync(IDistributedCache<string> cache, ILogger logger, string code, CarSiOAuth2Option options)
    {
        // With ClientId abc and code xyz, the key is IdentityServer.CarSiOAuth2:abc_xyz.
        // GetUserInfoAsync rebuilds the same text to remove the entry, so both places must change
        // together.
        string cachekey = $"IdentityServer.CarSiOAuth2:{options.ClientId}_{code}";

        var token = await  cache.GetAsync(cachekey);

        // Only a missing or blank cached value triggers the exchange; a cached token skips the
        // HTTP call.
        if (string.IsNullOrWhiteSpace(token))
        {
            try
            {

                using (var client = new HttpClient())
                {
                    // The path is appended directly to the configured base address in options.Url.
                    var url = new Uri($"{options.Url}/api/token");

                    var formData = new Dictionary<string, string>
                    {
                       { "client_id", options.ClientId },
                       { "client_secret", options.ClientSecret },
                        {"code", code},
                        {"grant_type", "authorization_code"}
                    };

                    // 创建表单内容
                    var content = new FormUrlEncodedContent(formData);

                    // 设置内容类型为 application/x-www-form-urlencoded
                    content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/x-www-form-urlencoded");

                    logger.LogInformation($"carsi Request url:{url}");

                    // 发送 POST 请求
                    HttpResponseMessage response = await client.PostAsync(url, content);

                    // 读取响应内容
                    string responseContent = await response.Content.ReadAsStringAsync();

                    // 检查请求是否成功
                    if (response.IsSuccessStatusCode)
                    {
                        // 处理成功的响应
                        var result = JsonConvert.DeserializeObject<CarSiOAuth2TokenResponse>(responseContent);

                        // If the body deserializes to null, this line throws. The catch below then
                        // logs the exception and token stays null.
                        token = result.access_token;

                        // The 40-minute lifetime is fixed and does not depend on expires_in from
                        // the response.
                        await cache.SetAsync(cachekey,token,new DistributedCacheEntryOptions()
                        {
                            AbsoluteExpirationRelativeToNow = TimeSpan.FromMinutes(40)
                        });
                    }
                    else
                    {
                        logger.LogError("carsi 获取token失败,失败信息:" + responseContent);
                    }
                }
            }
            catch (Exception e)
            {
                // Network and parsing failures are logged and swallowed, so the caller sees an
                // empty token instead of an exception.
                logger.LogError(e, "GetTokenAsync" + e.Message);
            }
        }

        // Callers always get a non-null string, and an empty token is still sent on to the
        // resource call.
        return token ??"";
    }

    public static async Task<Dictionary<string, string>> GetUserInfoAsync(IDistributedCache<string> cache, ILogger logger, string code, CarSiOAuth2Option options)
    {
        var token = await GetTokenAsync(cache,logger,code,options);

        using var client = new HttpClient();

        // The token and client id travel in the query string, while the log line below writes only
        // the path.
        var url = new Uri($"{options.Url}/api/resource?access_token={token}&client_id={options.ClientId}");
        logger.LogInformation($"carsi Request url:{options.Url}/api/resource");
        var response =
            await client.GetAsync(url);
        if (!response.IsSuccessStatusCode)
        {
           // After a failed resource call the cached token entry is removed.
           await cache.RemoveAsync($"IdentityServer.CarSiOAuth2:{options.ClientId}_{code}");
        }
        // The body is read and parsed even after a failed status. A JSON object lacking either
        // attribute yields an empty dictionary, and a non-JSON body makes DeserializeObject throw
        // to the caller.
        var responseContent = await response.Content.ReadAsStringAsync();
        logger.LogInformation("carsi Request result:"+responseContent);
        var info = JsonConvert.DeserializeObject<Dictionary<string,string>>(responseContent);

        if (info.ContainsKey("carsi-affiliation") && info.ContainsKey("carsi-persistent-uid"))
        {
            return GetDecryptInfo(info, options.PrivateKeyPath);
        }

        return new Dictionary<string, string>();
    }

    private static Dictionary<string, string> GetDecryptInfo(Dictionary<string, string> info, string pemFilePath)
    {
        // The key file is read on every call, and the PEM text is imported into a fresh RSA
        // instance that is disposed when the method ends.
        var pemString = System.IO.File.ReadAllText(pemFilePath);
        
        using RSA rsa = RSA.Create();
        rsa.ImportFromPem(pemString);

        var decryptedInfo = new Dictionary<string, string>();
        // Every entry is decrypted, not only the two checked keys, so each value must be Base64
        // ciphertext for this key. A value that is not makes Convert or Decrypt throw to the
        // caller.
        foreach (var item in info)
        {
            // 解密数据
            byte[] decryptedData = rsa.Decrypt(Convert.FromBase64String(item.Value), RSAEncryptionPadding.Pkcs1);
            // Keys are copied unchanged, and the decrypted bytes are read as UTF-8 text.
            decryptedInfo[item.Key] = Encoding.UTF8.GetString(decryptedData);
        }

        return decryptedInfo;
    }
}
