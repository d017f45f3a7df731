/*
 * Wraps a remote file-manager HTTP service with calls to upload a file descriptor, delete a file,
 * fetch its bytes and list a folder. Each call builds its own HttpClient and addresses the service
 * as base URL plus function path plus an operation name. Which constructor ran decides where those
 * two strings come from: the parameterless one reads AppSettings on every access, and the other
 * uses the values passed in. Any status other than 200 throws an ApplicationException that carries
 * the code.
 */
using System;
using System.Threading.Tasks;
using System.Net.Http;
using System.Net;
using Indigo.Sinapsis.Core.FileManager;
using System.Collections.Generic;
using System.Net.Http.Headers;
using Newtonsoft.Json;
using System.Configuration;

namespace Indigo.Sinapsis.Servless.Proxies
{
    public sealed class FxAzureFileManagerProxy
    {
        private bool _isNetCore;
        string _fxGetUrlFileManager;
        string _fxFileManager;
        /// <summary>
        /// Leaves the stored strings unset, so both URL properties fall back to AppSettings.
        /// </summary>
        public FxAzureFileManagerProxy()
        {
            _isNetCore = false;

        }
        /// <summary>
        /// FxAuditProxy calls this with values it reads from config. The strings are stored as
        /// given and are not checked.
        /// </summary>
        public FxAzureFileManagerProxy(
            string fxGetUrlFileManager,
            string fxFileManager
            )
        {
            _fxGetUrlFileManager = fxGetUrlFileManager;
            _fxFileManager = fxFileManager;
            _isNetCore = true;

        }
        public async Task<string> Add(FileDescriptor file)
        {
            var client = new HttpClient { BaseAddress = new Uri(GetUrlFileManager) };
            client.DefaultRequestHeaders.Accept.Clear();
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            // The whole descriptor, FileData included, goes into the JSON body. StringContent
            // without a media type is sent as text/plain.
            var data = JsonConvert.SerializeObject(file);
            // The URI is absolute because it starts with the base URL again, so BaseAddress does
            // not change where the request goes.
            HttpResponseMessage response = await client.PostAsync(GetUrlFileManager + FxGetFileManager + "/Add", new StringContent(data));
            if (response.StatusCode == HttpStatusCode.OK)
                return await response.Content.ReadAsStringAsync();
            else
                throw new ApplicationException("Se presento un error, codigo de error" + response.StatusCode.ToString());
        }
        public async Task Delete(FileDescriptor file)
        {
            var client = new HttpClient { BaseAddress = new Uri(GetUrlFileManager) };
            client.DefaultRequestHeaders.Accept.Clear();
            // The file is identified only by Name and ContainerName in the query. On a 200, the
            // response body is read and discarded.
            HttpResponseMessage response = await client.GetAsync(GetUrlFileManager + FxGetFileManager + "/DeleteFile?Name=" + file.Name + "&Container=" + file.ContainerName);
            if (response.StatusCode == HttpStatusCode.OK)
                await response.Content.ReadAsByteArrayAsync();
            else
                throw new ApplicationException("Se presento un error, codigo de error" + response.StatusCode.ToString());
        }
        public async Task<byte[]> GetFile(FileDescriptor file)
        {
            var client = new HttpClient { BaseAddress = new Uri(GetUrlFileManager) };
            client.DefaultRequestHeaders.Accept.Clear();                
            // ResponseHeadersRead lets the status check happen as soon as the headers arrive. On a
            // 200, the body bytes are then read in full.
            HttpResponseMessage response = await client.GetAsync(GetUrlFileManager + FxGetFileManager + "/GetFile?Name=" + file.Name + "&Container=" + file.ContainerName, HttpCompletionOption.ResponseHeadersRead);
            if (response.StatusCode == HttpStatusCode.OK)
                return await response.Content.ReadAsByteArrayAsync();
            else
                throw new ApplicationException("Se presento un error, codigo de error" + response.StatusCode.ToString());
        }
        public async Task<IEnumerable<FileDescriptor>> GetFiles(FileDescriptor file)
        {
            var client = new HttpClient { BaseAddress = new Uri(GetUrlFileManager) };
            client.DefaultRequestHeaders.Accept.Clear();
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            // Lists files by IdFolder and ContainerName. The body is read before the status check,
            // so it is consumed even on failure, and a 200 carrying JSON null yields null.
            HttpResponseMessage response = await client.GetAsync(GetUrlFileManager + FxGetFileManager + "/GetFiles?Folder=" + file.IdFolder.ToString() + "&Container=" + file.ContainerName);
            string x = await response.Content.ReadAsStringAsync();
            if (response.StatusCode == HttpStatusCode.OK)                    
                return  JsonConvert.DeserializeObject<List<FileDescriptor>>(x);
            else
                throw new ApplicationException("Se presento un error, codigo de error" + response.StatusCode.ToString());
        }
        private string GetUrlFileManager
        {
            get
            {
                try
                {
                    // A missing key throws on ToString and is reported here as a configuration
                    // error. A passed-in value is returned as it is, even if it is null.
                    if (!_isNetCore)
                    {
                        return ConfigurationManager.AppSettings["FxGetUrlFileManager"].ToString();
                    }
                    else
                    {
                        return _fxGetUrlFileManager;
                    }
                }
                catch (Exception ex)
                {
                    throw new ApplicationException("Se tiene problemas con la configuarion del endpoint", ex);
                }
               
            }
        }
        private string FxGetFileManager
        {
            get
            {
                try
                {
                    if (!_isNetCore)
                    {
                        return ConfigurationManager.AppSettings["FxFileManager"].ToString();
                    }
                    else
                    {
                        return _fxFileManager;
                    }
                }
                catch (Exception ex)
                {

                    throw new ApplicationException("Se tiene problemas con la configuarion del endpoint", ex);
                }
            }
        }
    }
}
