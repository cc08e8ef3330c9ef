/*
 * Posts events as JSON to the DataDog intake with the API key header. Each post runs in the
 * background, and any failure goes to Sentry instead of to the caller.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using SEA.App.Models;
using SEA.App.Properties;

namespace SEA.App.Services
{
    public class DataDogService
    {
        private readonly HttpClient _httpClient = new HttpClient();

        public DataDogService()
        {
            _httpClient.DefaultRequestHeaders.Add("DD-API-KEY", Resources.DataDogApiKey);
        }

        public void RegisterEvent(string title, string text, string tags, DataDogType type)
        {
            // tags is a comma-separated list with empty entries dropped, so "a,,b," becomes
            // ["a","b"]. A null tags throws here, before anything is sent.
            var body = JsonConvert.SerializeObject(new
            {
                title,
                text,
                tags = tags.Split(new[] {','}, StringSplitOptions.RemoveEmptyEntries),
                alert_type = type.ToString().ToLowerInvariant()
            });
            // Fire and forget: RegisterEvent returns at once. A failed post or a non-success
            // status ends in the catch and never reaches the caller.
            Task.Run(async () =>
            {
                try
                {
                    (await _httpClient.PostAsync(Resources.DataDogUrl, new StringContent(body, Encoding.UTF8, "application/json"))).EnsureSuccessStatusCode();
                }
                catch (Exception exception)
                {
                    Helpers.SentryClient.Capture(new SharpRaven.Data.SentryEvent(exception));
                }
            });
        }
    }
}
