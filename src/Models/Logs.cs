/*
 * Appends audit log rows per wkey, recording the user sid, organ, model, method, key, comment
 * text, client IP and local time. The shorter Add overloads pass empty strings for the fields they
 * omit and all call the eight-argument Add.
 */
using System;
using System.ComponentModel.DataAnnotations;
namespace Models
{
    public class Logs
    {
        [Key]
        [Required()]
        [StringLength(50)]
        public string id { get; set; }
        [Required()]
        [StringLength(15)]
        public string wkey { get; set; }
        [StringLength(50)]
        public string sid { get; set; }
        [StringLength(50)]
        public string organ { get; set; }
        [StringLength(50)]
        public string model { get; set; }
        [StringLength(50)]
        public string method { get; set; }
        [StringLength(50)]
        public string key { get; set; }
        [StringLength(500)]
        public string comments { get; set; }
        [StringLength(50)]
        public string clientip { get; set; }
        [StringLength(50)]
        public string time { get; set; }

        public static void Add(string wKey, string Sid, string Comments, string ClientIP, MyContext db = null)
        {
            Add(wKey, Sid, "", "", "", "", Comments, ClientIP, db);
        }
        public static void Add(string wKey, string Sid, string OrganId, string Comments, string ClientIP, MyContext db = null)
        {
            Add(wKey, Sid, OrganId, "", "", "", Comments, ClientIP, db);
        }
        public static void Add(string wKey, string Sid, string OrganId, string Model, string Method, string Key, string Comments, string ClientIP, MyContext db = null)
        {
            // Saves only when this call created the context; with a caller's context, the row
            // waits for the caller's SaveChanges.
            bool isSubmit = false;
            if (db == null)
            {
                isSubmit = true;
                db = new MyContext();
            }
            Logs Logs = new Logs();
            Logs.id = MyContext.NewId();
            Logs.wkey = wKey;
            Logs.sid = Sid;
            Logs.organ = OrganId;
            // Model and Method are lowercased, so they must not be null; the shorter overloads
            // pass empty strings for both.
            Logs.model = Model.ToLower();
            Logs.method = Method.ToLower();
            Logs.key = Key;
            Logs.comments = Comments;
            Logs.clientip = ClientIP;
            // Time is local server time stored as text in yyyy-MM-dd HH:mm:ss form, a fixed-width
            // layout that sorts in time order as a string.
            Logs.time = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            db.Add(Logs);
            if (isSubmit)
            {
                db.SaveChanges();
            }
        }
    }
}
