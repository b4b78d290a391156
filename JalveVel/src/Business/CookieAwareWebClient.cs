/*
 * A WebClient that keeps its cookies across requests and sends the previous request's address as
 * the Referer.
 */
using System;
using System.Net;

namespace JalveVel.Business
{
    class CookieAwareWebClient : WebClient
    {
        CookieContainer cc = new CookieContainer();
        private string lastPage;

        public CookieAwareWebClient()
        {
            cc = new CookieContainer();
        }

        public CookieAwareWebClient(CookieCollection cookies)
        {
            cc = new CookieContainer();
            if (cookies != null)
            {
                cc.Add(cookies);
            }
        }

        /// <summary>
        /// Every HTTP request shares the one container, so cookies from earlier responses go out
        /// with later requests. lastPage is updated even for non-HTTP requests.
        /// </summary>
        protected override WebRequest GetWebRequest(Uri address)
        {
            WebRequest w = base.GetWebRequest(address);
            if (w is HttpWebRequest)
            {
                HttpWebRequest hr = (HttpWebRequest)w;
                hr.CookieContainer = cc;
                if (lastPage != null)
                {
                    hr.Referer = lastPage;

                }
            }
            lastPage = address.ToString();
            return w;
        }
        public CookieCollection GetCookies(Uri uri)
        {
            return cc.GetCookies(uri);
        }
    }
}
