/*
 * Keeps one lazily created auditor per process, which records whether the session has been audited
 * and can send an HTTP GET with a sixty-second limit, passing request, state and cancellation
 * failures to a logging hook.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Windows.Forms;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Http;

namespace ZenteVel.RevitPlugin
{
    internal class Auditor
    {
        #region Singleton
        private readonly static Lazy<Auditor> lazy = new Lazy<Auditor>(() => new Auditor());

        public static Auditor Instance { get { return lazy.Value; } }

        private readonly HttpClient m_HttpClient = new HttpClient();

        private Auditor() { }
        #endregion

        public void AuditSession(string username)
        {
            // Every call after the first returns at once, so repeated calls change nothing; the
            // username is not read here.
            if (m_SessionAudited)
                return;

            m_SessionAudited = true;
        }

        private bool m_SessionAudited = false;

        async private void PostRequestAsync(string requestUrl)
        {
            try
            {
                // The token cancels the GET after 60000 ms (60 s), and a timeout shows up as the
                // TaskCanceledException caught below.
                using var cts = new CancellationTokenSource(60000);
                using var response = await m_HttpClient.GetAsync(requestUrl, cts.Token);
                var result = await response.Content.ReadAsStringAsync();
            }
            catch (HttpRequestException hre)
            {
                this.logException(hre);
            }
            catch (InvalidOperationException ioe)
            {
                this.logException(ioe);
            }
            catch (TaskCanceledException tce)
            {
                this.logException(tce);
            }
        }

        private void logException(Exception e)
        {
        }
    }
}
