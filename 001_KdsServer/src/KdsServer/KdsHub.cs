/*
 * Keeps a shared in-memory list of connected kitchen-display clients and relays display, sound and
 * navigation commands between them over SignalR. A client first calls UserConnected to add its
 * connection to the list, and OnDisconnected removes it again. The Show, PlaySound and GoBack
 * methods choose recipients from that list by KdsMode or UserID, mostly leaving out the caller.
 * Guqing hands work to Form1 and replies with its error code. DoPrint sends order data to each
 * configured printer.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using Microsoft.AspNet.SignalR;
using System.Data;
using CyriFen.Net;
using CyriFen;
using DAL;

namespace KdsServer
{
    public class KdsHub : Hub
    {
        /// <summary>
        /// Shared by every hub instance, since SignalR creates a new hub object for each call; the
        /// user list lives only in process memory.
        /// </summary>
        public static UserContext db = new UserContext();
        /// <summary>
        /// Serialises the add and remove steps so two connections changing the list at once cannot
        /// overwrite each other's new list.
        /// </summary>
        private static readonly object usersLock = new object();
        public void UserConnected(string storeID, string userID, string posID, string KdsMode)//Kdspc连接
        {
            lock (usersLock)
            {
                var user = db.Users.SingleOrDefault(u => u.ConnectionId == this.Context.ConnectionId);
                if(user==null)
                {
                    // A connection already in the list is neither added twice nor updated with the
                    // new store, user, POS or mode values.
                    user = new User() { ConnectionId = Context.ConnectionId, UserID = userID, StoreID = storeID,PosID= posID, KdsMode = KdsMode };
                    // Builds a new list containing the extra user and swaps it in, instead of
                    // adding to the existing list in place.
                    db.Users = new List<User>(db.Users) { user };
                }
            }
            // Sent on every call, whether or not the user was newly added, and carries the
            // caller's own connection id back to it.
            Clients.Client(this.Context.ConnectionId).startIM(this.Context.ConnectionId);
        }
        public override System.Threading.Tasks.Task OnDisconnected(bool stopCalled)
        {
            lock (usersLock)
            {
                var user = db.Users.Where(u => u.ConnectionId == this.Context.ConnectionId).FirstOrDefault();
                if (user != null)
                {
                    // Replaces the list with a copy that leaves out the departing user; the base
                    // call still runs even when no entry matched.
                    db.Users = db.Users.FindAll(u => u != user);
                }
            }
            return base.OnDisconnected(stopCalled);
        }
        /// <summary>
        /// If the caller's connection is not in the list, for example after OnDisconnected removed
        /// it, the caller is sent modiConnectedStatu with its connection id.
        /// </summary>
        public void CheckConnectedStatu()
        {
            var user = db.Users.Where(u => u.ConnectionId == this.Context.ConnectionId).FirstOrDefault();
            if(user==null)
            {
                Clients.Client(this.Context.ConnectionId).modiConnectedStatu(this.Context.ConnectionId);
            }
        }
        public void ShowArea(string text)//控制其他PC显示区域
        {
            // Sends to every mode "2" display except the caller; with no matches, nothing is sent.
            List<User> user = db.Users.FindAll(a => a.KdsMode=="2"&&a.ConnectionId!=this.Context.ConnectionId);
            if(user.Count>0)
            {
                foreach(var a in user)
                {
                    Clients.Client(a.ConnectionId).showArea(text);
                }
            }
        }
        public void ShowGongxu(string liststr)//控制其他PC显示工序
        {
            List<User> user = db.Users.FindAll(a => a.KdsMode == "2" && a.ConnectionId != this.Context.ConnectionId);
            if (user.Count > 0)
            {
                foreach (var a in user)
                {
                    Clients.Client(a.ConnectionId).showGongxu(liststr);
                }
            }
        }
        public void ShowAreaByuser(string text,string userID)//控制其他PC显示区域
        {
            // Sends to the other connections registered under the given userID, so one user's
            // screens can be driven from another of its sessions.
            List<User> user = db.Users.FindAll(a => a.UserID==userID&&a.ConnectionId != this.Context.ConnectionId);
            if (user.Count > 0)
            {
                foreach (var a in user)
                {
                    Clients.Client(a.ConnectionId).showArea(text);
                }
            }
        }
        public void ShowGongxuByuser(string liststr,string UserID)//控制其他PC显示工序
        {
            List<User> user = db.Users.FindAll(a => a.UserID == UserID && a.ConnectionId != this.Context.ConnectionId);
            if (user.Count > 0)
            {
                foreach (var a in user)
                {
                    Clients.Client(a.ConnectionId).showGongxu(liststr);
                }
            }
        }
        public void ShowPerson(string userID, string text)
        {
            List<User> user = db.Users.FindAll(u => u.UserID == userID&&u.ConnectionId != this.Context.ConnectionId);
            // A userID of "0" switches to a broadcast to every mode "1" connection, and this
            // filter does not leave out the caller.
            if (userID == "0")
            {
                user = db.Users.FindAll(a => a.KdsMode == "1");
            }
            if (user.Count > 0)
            {
                foreach (var a in user)
                {
                    Clients.Client(a.ConnectionId).showPerson(text);
                }
            }
        }
        public void GoBack(string userID, string text)
        {
            List<User> user = db.Users.FindAll(u => u.UserID == userID && u.ConnectionId != this.Context.ConnectionId);
            if (userID == "0")
            {
                user = db.Users.FindAll(a => a.KdsMode == "1");
            }
            if (user.Count > 0)
            {
                foreach (var a in user)
                {
                    Clients.Client(a.ConnectionId).goBack(text);
                }
            }
        }
        public void PlaySound(string userID, string text, string cishu)
        {
            List<User> user = db.Users.FindAll(u => u.UserID == userID && u.ConnectionId != this.Context.ConnectionId);
            if (userID == "0")
            {
                user = db.Users.FindAll(a => a.KdsMode == "1");
            }
            if (user.Count > 0)
            {
                foreach (var a in user)
                {
                    Clients.Client(a.ConnectionId).playSound(text, cishu);
                }
            }
        }
        /// <summary>
        /// Goes to every connected client except the caller, whether or not it is registered in the
        /// list.
        /// </summary>
        public void ToPerson(string person_id, string person_login, string person_inline)
        {
            Clients.Others.toPerson(person_id, person_login, person_inline);
        }
        public void Guqing(string cygoods_idapi, string status, string ConnectionId)
        {
            int errorcode = Form1.Guqing(cygoods_idapi, status, ConnectionId);
            // The reply goes to the connection id passed in as an argument, which need not be the
            // caller's.
            Clients.Client(ConnectionId).guqing(errorcode);
        }
        /// <summary>
        /// 异步打印
        /// </summary>
        delegate bool AsyncPrint(string IP, int port, int times, byte[] data);//参数和返回类型和要异步执行的方法一样  
        /// <summary>
        /// Each printList entry must hold print_type and print_ip; a missing key or a non-numeric
        /// port or times value throws and stops the loop, so later printers get nothing.
        /// </summary>
        public void DoPrint(List<Dictionary<string, object>> printList, Dictionary<string, object> info, string code, string url)
        {
            foreach (Dictionary<string, object>
        print in printList)
            {
                // Type "3" entries go through PrintFunction, with print_ip used as the printer
                // name and the "kdsone" layout, and they print before the loop moves on.
                if (print["print_type"].ToString() == "3")
                {
                    Print.PrintFunction pf = new Print.PrintFunction();
                    pf.printName = print["print_ip"].ToString();
                    bool printok = pf.PrintDataTable("kdsone", info, code, 2);
                }
                else
                {
                    byte[] data = Print.PrintService.PrintType(print["print_type"].ToString(), info, print, code, url);
                    AsyncPrint ap = new AsyncPrint(Print.PrintHelp.Print);
                    // Starts the network print in the background with BeginInvoke, so DoPrint
                    // returns without waiting for the send to finish.
                    IAsyncResult iar = ap.BeginInvoke(print["print_ip"].ToString(), Convert.ToInt32(print["print_port"]), Convert.ToInt32(print["print_times"]), data, null, null);
                }
            }
        }
    }
}
