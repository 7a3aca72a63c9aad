/*
 * Talks to a licensing server with JSON POSTs and identifies the device by a machine id plus a
 * random per-user secret kept encrypted with DPAPI. Replies to status, payment, recovery and
 * job-finish calls are cached in Last, and the price, active flag and status text are read from
 * it, so those show defaults until a call succeeds. A job is reported with Start and then Finish;
 * when Finish cannot be sent, Pending stores the outcome and SyncPending replays it later.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

internal static class LicenseClient
{
    /// <summary>
    /// Makes creating the secret a single step, so two threads cannot each generate and write a
    /// different secret; Status also takes this lock while replacing Last.
    /// </summary>
    private static readonly object sync = new object();
    private static readonly JavaScriptSerializer json = new JavaScriptSerializer();
    /// <summary>
    /// Latest server answer about the license; null until the first successful call.
    /// </summary>
    internal static Dictionary<string, object> Last;
    internal static bool LastWasTrial;
    internal static string PendingNotice = "";
    private static string Endpoint
    {
        get { return Common.Sales()["ServerUrl"]; }
    }

    /// <summary>
    /// Creates the secret once as 32 random bytes written as 64 uppercase hex characters, so bytes
    /// 0A FF become "0AFF". Later calls decrypt and return the stored value, so every request from
    /// this Windows user sends the same secret.
    /// </summary>
    private static string Secret()
    {
        lock (sync)
        {
            string path = Path.Combine(Common.StateDir, "server-device.dat");
            if (!File.Exists(path))
            {
                Directory.CreateDirectory(Common.StateDir);
                byte[] bytes = new byte[32];
                using (RandomNumberGenerator random = RandomNumberGenerator.Create())
                    random.GetBytes(bytes);
                SaveProtected(path, BitConverter.ToString(bytes).Replace("-", ""));
            }
            return ReadProtected(path);
        }
    }

    private static string ReadProtected(string path)
    {
        byte[] encrypted = File.ReadAllBytes(path);
        // Decryption is tied to the current Windows user, so another account cannot decrypt the
        // file.
        byte[] bytes = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
        return Encoding.UTF8.GetString(bytes);
    }

    private static void SaveProtected(string path, string value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        // Writes to a uniquely named temporary file and then swaps it in, so a crash during the
        // write leaves the old file intact.
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        byte[] encrypted = ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser);
        File.WriteAllBytes(temporary, encrypted);
        if (File.Exists(path)) File.Replace(temporary, path, null);
        else File.Move(temporary, path);
    }

    /// <summary>
    /// Adds machine and secret to the caller's dictionary, posts it as JSON with the action in the
    /// query string, and returns the "data" object when "ok" is true; otherwise it throws the
    /// server's "error" text.
    /// </summary>
    internal static Dictionary<string, object> Call(string action, Dictionary<string, object> data)
    {
        data["machine"] = Common.MachineId();
        data["secret"] = Secret();
        Uri endpoint = new Uri(Endpoint);
        // Only HTTPS is accepted, except plain HTTP to a loopback address.
        if (endpoint.Scheme != "https" && !(endpoint.IsLoopback && endpoint.Scheme == "http"))
            throw new Exception("Для лицензирования требуется защищённый сервер.");
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        byte[] payload = Encoding.UTF8.GetBytes(json.Serialize(data));
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Endpoint + "?action=" + Uri.EscapeDataString(action));
        request.Method = "POST";
        request.ContentType = "application/json";
        request.Timeout = 25000;
        request.ReadWriteTimeout = 25000;
        // Redirects are not followed, so the payload carrying the secret is never re-posted to
        // another address.
        request.AllowAutoRedirect = false;
        request.ContentLength = payload.Length;
        try
        {
            using (Stream output = request.GetRequestStream())
                output.Write(payload, 0, payload.Length);
            string text;
            using (WebResponse response = request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                text = reader.ReadToEnd();
            Dictionary<string, object> result = json.Deserialize<Dictionary<string, object>>(text);
            if (!Convert.ToBoolean(result["ok"])) throw new Exception(Convert.ToString(result["error"]));
            return (Dictionary<string, object>)result["data"];
        }
        catch (WebException exception)
        {
            // An HTTP error reply that holds JSON is rethrown with the server's error text. A body
            // that does not parse falls through to the generic connection message, which ends with
            // the WebException status.
            if (exception.Response != null)
            {
                using (WebResponse response = exception.Response)
                using (StreamReader reader = new StreamReader(exception.Response.GetResponseStream(), Encoding.UTF8))
                try {
                    Dictionary<string, object> error = json.Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
                    throw new InvalidOperationException(Convert.ToString(error["error"]));
                } catch (ArgumentException) {}
            }
            throw new Exception("Не удалось связаться с сервером лицензий. Проверьте интернет и повторите. " + exception.Status);
        }
    }

    internal static Dictionary<string, object> Status()
    {
        // Refreshes Last from the register action, which serves as the status query.
        lock (sync) { Last = Call("register", new Dictionary<string, object>()); return Last; }
    }

    internal static Dictionary<string, object> Start(string id)
    {
        // Returns the reply without touching Last.
        return Call("job-start", new Dictionary<string, object> { { "job_id", id } });
    }

    internal static void Finish(string id, bool success)
    {
        Last = Call("job-finish", new Dictionary<string, object> { { "job_id", id }, { "success", success } });
    }

    private static string PendingPath
    {
        get { return Path.Combine(Common.StateDir, "server-pending.dat"); }
    }

    internal static void Pending(string id, bool success)
    {
        // Holds only one outcome; a second call overwrites the first.
        SaveProtected(PendingPath, json.Serialize(new Dictionary<string, object> { { "id", id }, { "success", success } }));
    }

    internal static void ClearPending()
    {
        if (File.Exists(PendingPath)) File.Delete(PendingPath);
    }

    internal static void SyncPending()
    {
        if (!File.Exists(PendingPath)) return;
        Dictionary<string, object> data = json.Deserialize<Dictionary<string, object>>(ReadProtected(PendingPath));
        string id = Convert.ToString(data["id"]);
        Dictionary<string, object> status = Status();
        // Finish is sent only when the server still names this job as pending, so a closed job is
        // not finished twice. The file is cleared only after the calls succeed, so a network
        // failure keeps it for the next attempt.
        if (Convert.ToString(status["pending_job"]) == id)
            Finish(id, Convert.ToBoolean(data["success"]));
        ClearPending();
    }

    internal static string Payment(string email)
    {
        Dictionary<string, object> created = Call("payment-create", new Dictionary<string, object> { { "email", email }, { "expected_price_minor", PriceMinor } });
        SaveProtected(Path.Combine(Common.StateDir, "server-order.dat"), Convert.ToString(created["order_id"]));
        Uri link = new Uri(Convert.ToString(created["payment_url"]));
        if (link.Scheme != "https") throw new Exception("Неверная ссылка банка.");
        return link.AbsoluteUri;
    }

    internal static void CheckPayment()
    {
        string orderFile = Path.Combine(Common.StateDir, "server-order.dat");
        // With a saved order, Last becomes the license object nested in the payment-status reply;
        // without one, Last is refreshed from the register action.
        if (File.Exists(orderFile))
        {
            Dictionary<string, object> paid = Call("payment-status", new Dictionary<string, object> { { "order_id", ReadProtected(orderFile) } });
            Last = (Dictionary<string, object>)paid["license"];
        }
        else Status();
    }

    internal static void Recover(string code)
    {
        Last = Call("recover", new Dictionary<string, object> { { "code", code } });
    }

    internal static int PriceAt(DateTimeOffset now)
    {
        // Price in kopecks: 299000 before a fixed cutoff at UTC+3, and 699000 from then on.
        return now < new DateTimeOffset(2027, 1, 1, 0, 0, 0, TimeSpan.FromHours(3)) ? 299000 : 699000;
    }

    internal static int PriceMinor
    {
        // Uses the server's price once any reply is cached, and this local schedule only before
        // that.
        get { return Last == null ? PriceAt(DateTimeOffset.UtcNow) : Convert.ToInt32(Last["price_minor"]); }
    }

    internal static string PriceLabel
    {
        // Integer division drops kopecks, so 299000 becomes 2990 and shows with ru-RU grouping as
        // "2 990 ₽".
        get { return (PriceMinor / 100).ToString("N0", System.Globalization.CultureInfo.GetCultureInfo("ru-RU")) + " ₽"; }
    }

    internal static bool Active
    {
        get { return Last != null && Convert.ToString(Last["entitlement"]) == "active"; }
    }

    internal static string Description
    {
        get
        {
            if (Last == null) return "Подключитесь к интернету для проверки лицензии";
            string state = Convert.ToString(Last["entitlement"]);
            int trial = Convert.ToInt32(Last["trial_remaining"]);
            if (state == "active") return "Бессрочная лицензия активна · записи без ограничений";
            // Entitlement "suspended" with trial_remaining 2 gives "Лицензия остановлена · Пробных
            // расшифровок: 2"; with trial 0 the license-needed text is shown instead.
            return (state == "suspended" ? "Лицензия остановлена · " : "") +
                (trial > 0 ? "Пробных расшифровок: " + trial : "Для следующей записи нужна лицензия");
        }
    }
}
