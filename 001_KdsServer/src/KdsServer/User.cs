/*
 * Holds one registered hub connection: its id plus the store, user, POS and mode strings its
 * client sent.
 */
using System.ComponentModel.DataAnnotations;

namespace KdsServer
{
    public class User
    {
        public string ConnectionId { get; set; }
        public string UserID { get; set; }
        public string StoreID { get; set; }
        public string PosID { get; set; }
        public string KdsMode { get; set; }
    }
}
