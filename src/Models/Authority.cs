/*
 * Permission definitions per wkey and app, identified by code, with an upsert helper that inserts
 * a new definition or refreshes the name and description of an existing one.
 */
using System.Linq;
using System.ComponentModel.DataAnnotations;
namespace Models
{
    public class Authority
    {
        [Key]
        [Required()]
        [StringLength(50)]
        public string id { get; set; }
        [Required()]
        [StringLength(15)]
        public string wkey { get; set; }
        /// <summary>
        /// Taken from Add's type parameter, default 0, only when the row is first inserted.
        /// </summary>
        public int type { get; set; }
        [Required()]
        [StringLength(50)]
        public string app { get; set; }
        [Required()]
        [StringLength(50)]
        public string code { get; set; }
        [Required()]
        [StringLength(50)]
        public string name { get; set; }
        [StringLength(300)]
        public string description { get; set; }


        /// <summary>
        /// 添加权限
        /// </summary>
        public static void Add(string wkey, string app, string code, string name, string description, MyContext db = null, int type = 0)
        {
            // Saves only a context this call created; with a caller's context, the insert or
            // update waits for the caller's SaveChanges.
            bool isSubmit = false;
            if (db == null)
            {
                isSubmit = true;
                db = new MyContext();
            }
            // FirstOrDefault tolerates duplicate rows and updates only the first one found.
            var model = db.Authority.Where(a => a.wkey == wkey && a.app == app && a.code == code).FirstOrDefault();
            if (model == null)
            {
                db.Add(new Authority() { 
                    id = MyContext.NewId(), 
                    wkey = wkey, 
                    app = app, 
                    code = code,
                    name = name,
                    description = description,
                    type = type
                });
            }
            else
            {
                // Only name and description are refreshed; type keeps its stored value even when a
                // different type is passed.
                model.name = name;
                model.description = description;
                db.Update(model);
            }
            if (isSubmit)
            {
                db.SaveChanges();
            }
        }
    }
}
