// Plain stand-in of the game's server, continued: the image maker's side (generator mode). The server holds
// the job queues that the image maker reads as a cloud queue (GET <queue>/messages, DELETE
// <queue>/messages/<id>?popreceipt=..., XML replies): a design saved to it is put on the image and STL queues.
// The methods that the image maker sends (GetQueuePriority, PreviewDesign with its GeneratorType, the
// SetDesign* results, SetMeshProcessed, LogGenerateFail, LogHighGenerateCount) are answered from those queues
// and designs; a result is kept as a file that the server serves, and its message is taken off the queue.
// In its failure mode it asks for the logged failures again (GetFailedGenerateRequest), each once, oldest first.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;

namespace GameServer
{
    public sealed partial class Gateway
    {
        sealed class QueueMessage
        {
            public string id, text, popReceipt = ""; public int dequeueCount; public DateTime visibleAt;
        }

        static readonly HashSet<string> GeneratorMethods = new HashSet<string> { "GetQueuePriority", "SetDesignImage", "SetDesignSTL",
            "SetDesignGcode", "SetDesignBabylon", "SetDesignGlb", "SetMeshProcessed", "LogGenerateFail", "LogHighGenerateCount", "GetFailedGenerateRequest" };

        readonly Dictionary<string, List<QueueMessage>> queues = new Dictionary<string, List<QueueMessage>>();
        /// <summary>Failures that the image maker logged (LogGenerateFail), oldest first: the form fields as sent.</summary>
        public readonly List<Dictionary<string, string>> GenerateFails = new List<Dictionary<string, string>>();
        int failuresHandedOut;

        /// <summary>Puts a message on a job queue (a queue is made by its first message); returns its id.</summary>
        public string Enqueue(string queue, string text)
        {
            List<QueueMessage> list;
            if (!queues.TryGetValue(queue, out list)) queues[queue] = list = new List<QueueMessage>();
            var message = new QueueMessage { id = Guid.NewGuid().ToString(), text = text, visibleAt = DateTime.UtcNow };
            list.Add(message);
            return message.id;
        }

        // A saved design asks the image maker for its picture and its STL, once while a request waits.
        void RequestProducts(string uid)
        {
            foreach (var queue in new[] { "image-queue", "stl-queue" })
                if (!Queued(queue).Contains(uid)) Enqueue(queue, uid);
        }

        /// <summary>The messages waiting on a queue (the texts), visible or not.</summary>
        public List<string> Queued(string queue)
        {
            List<QueueMessage> list;
            return queues.TryGetValue(queue, out list) ? list.Select(m => m.text).ToList() : new List<string>();
        }

        /// <summary>A queue request (path "<queue>/messages..."), or null when the path is not one.</summary>
        public byte[] Queue(string httpMethod, string path, string query)
        {
            var parts = path.Split('/');
            List<QueueMessage> list;
            if (parts.Length < 2 || parts[1] != "messages") return null;
            if (!queues.TryGetValue(parts[0], out list)) queues[parts[0]] = list = new List<QueueMessage>();
            var args = query.TrimStart('?').Split('&').Where(p => p.Contains('=')).ToDictionary(p => p.Substring(0, p.IndexOf('=')), p => WebUtility.UrlDecode(p.Substring(p.IndexOf('=') + 1)));
            if (httpMethod == "DELETE" && parts.Length == 3)
            {
                string receipt;
                args.TryGetValue("popreceipt", out receipt);
                return list.RemoveAll(m => m.id == parts[2] && m.popReceipt == receipt) > 0 ? new byte[0] : null;
            }
            if (httpMethod != "GET" || parts.Length != 2) return null;
            var xml = new StringBuilder("<?xml version=\"1.0\" encoding=\"utf-8\"?><QueueMessagesList>");
            var now = DateTime.UtcNow;
            var message = list.FirstOrDefault(m => m.visibleAt <= now);
            if (message != null)
            {
                string timeout;
                int seconds = args.TryGetValue("visibilityTimeout", out timeout) ? int.Parse(timeout, CultureInfo.InvariantCulture) : 30;
                message.dequeueCount++;
                message.popReceipt = Guid.NewGuid().ToString("N");
                message.visibleAt = now.AddSeconds(seconds);
                xml.Append("<QueueMessage><MessageId>" + message.id + "</MessageId><PopReceipt>" + message.popReceipt + "</PopReceipt><TimeNextVisible>"
                    + message.visibleAt.ToString("r", CultureInfo.InvariantCulture) + "</TimeNextVisible><DequeueCount>" + message.dequeueCount
                    + "</DequeueCount><MessageText>" + WebUtility.HtmlEncode(message.text) + "</MessageText></QueueMessage>");
            }
            xml.Append("</QueueMessagesList>");
            return Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes(xml.ToString())).ToArray();
        }

        // The message that a result answers, with the queue that holds it.
        QueueMessage Message(Dictionary<string, string> f, out List<QueueMessage> queue)
        {
            var id = Get(f, "MessageID");
            queue = queues.Values.FirstOrDefault(q => q.Any(m => m.id == id));
            return queue == null ? null : queue.First(m => m.id == id);
        }

        // The image maker logs in as nobody: it sends a design's preview with its GeneratorType, and asks for the
        // meshes of a design without a session (no user's client does).
        static bool ImageMakerAsks(string method, Dictionary<string, string> f)
        {
            return (method == "PreviewDesign" && f.ContainsKey("GeneratorType")) || (method == "GetMissingMeshes" && !f.ContainsKey("password"));
        }

        Dictionary<string, object> Generator(string method, Dictionary<string, string> f)
        {
            if (method == "GetMissingMeshes") return MeshRows(Get(f, "MeshIDs"));
            if (method == "PreviewDesign")
            {
                if (!designs.ContainsKey(Get(f, "DesignUID"))) return Fail("Design was not found.");
                var reply = DesignData(f, false);
                reply["IsCustomisable"] = "f";
                reply["GenerateRequests"] = new[] { new Dictionary<string, object> { { "attempts", Get(f, "DequeueCount", "1") } } };
                return reply;
            }
            if (method == "GetQueuePriority")
            {
                // The high-priority queue while it holds work, else the low-priority one that does.
                var high = Get(f, "type_of");
                var low = high.Replace("-queue", "-low-priority-queue");
                return Reply(1, "queue", Queued(high).Count == 0 && Queued(low).Count > 0 ? low : high);
            }
            if (method == "LogGenerateFail")
            {
                GenerateFails.Add(f.Where(p => p.Key != "method").ToDictionary(p => p.Key, p => p.Value));
                return Reply(1);
            }
            if (method == "LogHighGenerateCount") return Reply(1);
            if (method == "GetFailedGenerateRequest")
            {
                // The next logged failure, its attempts the count of its design's failures.
                if (failuresHandedOut == GenerateFails.Count) return Fail("No failed requests");
                var failed = GenerateFails[failuresHandedOut++];
                return Reply(1, "request", new Dictionary<string, object> { { "message_id", Get(failed, "MessageID") }, { "design_uid", Get(failed, "DesignUID") },
                    { "attempts", GenerateFails.Count(g => Get(g, "DesignUID") == Get(failed, "DesignUID")).ToString(CultureInfo.InvariantCulture) } });
            }
            List<QueueMessage> queue;
            var message = Message(f, out queue);
            if (message == null) return Reply(0, "msg", "Message not found", "MessageID", Get(f, "MessageID"), "PopReceipt", Get(f, "PopReceipt"));
            // G-code and imported meshes are asked for as "<uid>,<settings>...", the others by the design's uid.
            var uid = message.text.Split(',')[0];
            Func<string, byte[]> data = key => Encoding.Latin1.GetBytes(Get(f, key));
            switch (method)
            {
                case "SetDesignImage":
                    // The game asks for a design's pictures as .jpg (it renames the urls' .png).
                    files["images/" + uid + ".jpg"] = data("SnapshotData");
                    files["images/" + uid + "_thumb.jpg"] = f.ContainsKey("ThumbnailData") ? data("ThumbnailData") : data("SnapshotData");
                    if (designs.ContainsKey(uid))
                    {
                        designs[uid]["PictureUrl"] = AssetRoot + "images/" + uid + ".png";
                        designs[uid]["ThumbnailUrl"] = AssetRoot + "images/" + uid + "_thumb.png";
                    }
                    break;
                case "SetDesignSTL": files["stl/" + uid.Substring(0, 2) + "/" + uid + (Get(f, "IsZip") == "True" ? ".zip" : ".stl")] = data("STLData"); break;
                case "SetDesignGcode": files["gcode/" + uid.Substring(0, 2) + "/" + uid + ".gcode.gz"] = data("Data"); break;
                case "SetDesignBabylon": files["babylon/" + uid + ".babylon"] = data("data"); break;
                case "SetDesignGlb": files["glb/" + uid + ".glb.gz"] = data("data"); break;
            }
            queue.Remove(message);
            if (method == "SetDesignSTL") SendSTLExports();
            return Reply(1, "MessageID", message.id, "PopReceipt", Get(f, "PopReceipt"));
        }
    }
}
