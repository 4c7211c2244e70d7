//
// Stand-in for the OPC Foundation's .NET API (OpcNetApi, OpcNetApi.Com): only the members that
// src/Program.cs calls. The OPC DA server is not rebuilt either: its stand-in is a text file of
// 'item=value' lines, found at the path part of the server URL, relative to the working directory.
//
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Opc
{
    public class URL
    {
        internal readonly string Path;      //  'opcda://localhost/stubs/opc-server.txt' -> 'stubs/opc-server.txt'

        public URL(string url)
        {
            Path = new Uri(url).LocalPath.TrimStart('/');
        }
    }
}

namespace OpcCom
{
    //
    // Stand-in for the COM factory that reaches the server; the stand-in server needs none
    //
    public class Factory
    {
    }
}

namespace Opc.Da
{
    public delegate void DataChangedEventHandler(object subscriptionHandle, object requestHandle, ItemValueResult[] values);

    public class Item
    {
        public string ItemName;
    }

    public class ItemValueResult : Item
    {
        public object Value;
    }

    public class SubscriptionState
    {
        public string Name;
        public int    UpdateRate;     //  milliseconds
        public bool   Active;
    }

    public class Server
    {
        readonly Opc.URL url;

        public Server(OpcCom.Factory factory, Opc.URL url)
        {
            this.url = url;
        }

        //
        // Reads the stand-in file once; throws when the server can't be reached
        //
        public void Connect()
        {
            Read();
        }

        public Subscription CreateSubscription(SubscriptionState state)
        {
            return new Subscription(this, state);
        }

        //
        // Current value of each item in the stand-in file
        //
        internal Dictionary<string,string> Read()
        {
            var values = new Dictionary<string,string>();
            foreach (var line in System.IO.File.ReadAllLines(url.Path)) {
                var pair = line.Split('=', 2);
                if (pair.Length == 2) {
                    values[pair[0].Trim()] = pair[1].Trim();
                }
            }
            return values;
        }
    }

    public class Subscription
    {
        readonly Server                   server;
        readonly Timer                    timer;      //  held so that the update timer is not collected
        readonly Dictionary<string,object> reported = new Dictionary<string,object>();   //  last value reported per item
        public   string                   Name;
        public   Item[]                   Items    = new Item[0];
        public   event DataChangedEventHandler DataChanged;

        internal Subscription(Server server, SubscriptionState state)
        {
            this.server = server;
            Name        = state.Name;
            if (state.Active) {
                timer = new Timer(Poll, null, state.UpdateRate, state.UpdateRate);
            }
        }

        //
        // Returns the server's items for the requested names, which join Items
        //
        public Item[] AddItems(Item[] items)
        {
            var added = items.Select(item => new Item { ItemName = item.ItemName }).ToArray();
            Items     = Items.Concat(added).ToArray();
            return added;
        }

        //
        // Reports every item's current value; throws when the server can't be read
        //
        public void Refresh()
        {
            Report(true);
        }

        //
        // Each update period: reports the items whose value changed; a failed read reports nothing
        //
        private void Poll(object unused)
        {
            try {
                Report(false);
            }
            catch (Exception) {
            }
        }

        private void Report(bool all)
        {
            lock (reported) {
                var values  = server.Read();
                var results = new List<ItemValueResult>();
                foreach (var item in Items) {
                    values.TryGetValue(item.ItemName, out var value);     //  null where the server lacks the item
                    if (all || !Equals(reported.GetValueOrDefault(item.ItemName), value)) {
                        results.Add(new ItemValueResult { ItemName = item.ItemName, Value = value });
                        reported[item.ItemName] = value;
                    }
                }
                if (results.Count > 0) {
                    DataChanged?.Invoke(null, null, results.ToArray());
                }
            }
        }
    }
}
