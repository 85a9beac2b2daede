/*
 * Entity row for a menu entry of an app within a wkey, holding code, name, icon, link, appto,
 * parent and authority strings plus a sort integer, with no logic of its own. Each string is
 * length-limited by its StringLength attribute, and id, wkey, app and code are required.
 */
using System.ComponentModel.DataAnnotations;
namespace Models
{
    public class AppMenu
    {
        [Key]
        [Required()]
        [StringLength(50)]
        public string id { get; set; }
        [Required()]
        [StringLength(15)]
        public string wkey { get; set; }
        [Required()]
        [StringLength(50)]
        public string app { get; set; }
        [Required()]
        [StringLength(50)]
        public string code { get; set; }
        [StringLength(30)]
        public string name { get; set; }
        [StringLength(50)]
        public string icon { get; set; }
        [StringLength(50)]
        public string link { get; set; }
        [StringLength(50)]
        public string appto { get; set; }
        [StringLength(50)]
        public string parent { get; set; }
        [StringLength(100)]
        public string authority { get; set; }
        public int sort { get; set; }
    }
}
