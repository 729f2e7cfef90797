using System;
using System.Net;

namespace WEBSetupKB
{
    /// <summary>
    /// WebClient, работающий через прокси, выбранный в мастере
    /// </summary>
    public class WebClientEx : WebClient
    {
        public enum TypeAuth { WindowsAuth, LoginPassAuth }

        public IWebProxy proxy;

        /// <summary>
        /// Клиент на заданном прокси (null - прокси по умолчанию)
        /// </summary>
        public WebClientEx(IWebProxy proxy)
        {
            if (proxy != null)
            {
                Proxy = proxy;
            }
            this.proxy = Proxy;
        }

        /// <summary>
        /// Клиент на системном прокси с выбранной авторизацией; системный прокси сам выбирает маршрут для url
        /// </summary>
        public WebClientEx(string url, TypeAuth typeAuth, string login, string password)
        {
            proxy = WebRequest.GetSystemWebProxy();
            proxy.Credentials = typeAuth == TypeAuth.WindowsAuth ? CredentialCache.DefaultCredentials : new NetworkCredential(login, password);
            Proxy = proxy;
        }

        /// <summary>
        /// Нужна ли страница настройки прокси: задана вручную или системный прокси есть для сервера обновлений
        /// </summary>
        public static bool CheckNeedProxy(out string addressProxy, bool manual)
        {
            var server = new Uri("https://update.calnonex.example");
            var system = WebRequest.GetSystemWebProxy();
            addressProxy = system.IsBypassed(server) ? "" : system.GetProxy(server).ToString();
            return manual || addressProxy != "";
        }

        /// <summary>
        /// Текст ошибки связи для пользователя
        /// </summary>
        public static string LogError(WebException ex)
        {
            string log = ex.Status + ": " + ex.Message;
            var response = ex.Response as HttpWebResponse;
            if (response != null)
            {
                log += Environment.NewLine + "Ответ сервера: " + (int)response.StatusCode + " " + response.StatusDescription;
            }
            return log;
        }
    }
}
