/*
 * Bridges an OPC DA server to a plain text file. Main picks the XML config path, then
 * ReadXmlConfig fills the static xml_ fields, which InitializeOpc needs, so the order of calls is
 * fixed. InitializeOpc connects, builds an active subscription from the configured registers and
 * hooks callback_group_data_changed. Each callback merges the values it receives into
 * register_mapping and rewrites the whole output file through write_output_file. LoopForever then
 * keeps the process alive so callbacks can keep arriving.
 */
using System;
using System.Linq;
using System.Xml.Linq;

//
// NOTE::  I've deliberately excluded 'using Opc.Da' etc. because it conflicts with 'Item' and other names
//
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace OPCConsole
{
    class Program
    {
        /// <summary>
        /// Counts callbacks, not values; it tags console lines and is written as the first line of
        /// the output file.
        /// </summary>
        static UInt64               sequence_id            = 0;
        static string               xml_filename           ;
        static string               xml_opc_url            ;
        static string               xml_opc_group          ;
        static string               xml_opc_output_filename;
        static Opc.URL              opc_url                ;    //  'Opc.' instead of 'Opc.Da.' because there is one in 'Opc.'
        static OpcCom.Factory       opc_factory            ;
        static Opc.Da.Server        opc_server             ;
        static Opc.Da.Subscription  opc_group              ;
        static Opc.Da.SubscriptionState opc_group_state    ;
        /// <summary>
        /// Replaced by the array returned from AddItems once the items are added.
        /// </summary>
        static Opc.Da.Item[]        opc_items              ;
        /// <summary>
        /// Holds the latest value for every item name seen so far; a later value for the same name
        /// overwrites the earlier one.
        /// </summary>
        static Dictionary<string,string> register_mapping  = new Dictionary<string, string>();
        static List<string>         xml_opc_register_names = new List<string>();

        //
        // Read config parameters from an XML file
        //
        private static void ReadXmlConfig()
        {
            Console.WriteLine("Reading GMM XML configuration file {0}...", xml_filename);
            XElement      config_Linq = XElement.Load(xml_filename);
            // Only VALUE children are read. Any whose name matches no branch below is ignored, and
            // a missing name or val attribute makes .Value throw, which aborts startup.
            foreach (XElement value in config_Linq.Elements("VALUE")) {
                var name = value.Attribute("name").Value;
                var val  = value.Attribute("val").Value;

                if (name == "opc_url") {
                    xml_opc_url = val;
                    Console.WriteLine("OPC url: {0}", xml_opc_url);
                } else
                if (name == "opc_output_filename") {
                    xml_opc_output_filename = val;
                    Console.WriteLine("OPC output filename: {0}", xml_opc_output_filename);
                    // Removing the old file means readers never see values from a previous run;
                    // File.Delete does not throw when the file is absent.
                    System.IO.File.Delete(xml_opc_output_filename);     //  Clean up / reset any stale data from previous sessions
                } else
                if (name == "opc_group") {
                    xml_opc_group = val;
                    Console.WriteLine("OPC group: {0}", xml_opc_group);
                } else
                if (name.EndsWith("_opc_kiln_register") ||
                    name.EndsWith("_opc_pkg_register" ) ||
                    name.EndsWith("_opc_run_register" ))
                {
                  Console.WriteLine("OPC register to monitor for {0}: {1}", name, val);
                  xml_opc_register_names.Add( val );
                }
            }
        }

        //
        // Connect to and initialize OPC server / group / itemnames
        //
        private static void InitializeOpc()
        {
            Console.WriteLine("Initializing OPC server connection...");

            opc_url     = new Opc.URL( xml_opc_url );
            opc_factory = new OpcCom.Factory();
            opc_server  = new Opc.Da.Server( opc_factory, opc_url );
            // Relies on xml_opc_url having been set by ReadXmlConfig.
            opc_server.Connect();       // Note: *Throws* if it is unable to connect, which is totally ok since it hard-fails the GMM startup process

            Console.WriteLine("Creating OPC group...");
            opc_group_state            = new Opc.Da.SubscriptionState();
            opc_group_state.Name       = "GMM";
            // Requested update rate of 2000 ms, and Active so the server pushes changes.
            opc_group_state.UpdateRate = 2000;
            opc_group_state.Active     = true;
            opc_group                  = (Opc.Da.Subscription)opc_server.CreateSubscription( opc_group_state );

            Console.WriteLine("Subscribing to {0} OPC items...", xml_opc_register_names.Count);
            opc_items = new Opc.Da.Item[xml_opc_register_names.Count];
            string opc_itemname;
            for(int i=0; i<xml_opc_register_names.Count; i++)
            {
                // For group "G" and register "R1" this builds "[G]R1,L1".
                opc_itemname = "[" + xml_opc_group + "]" + xml_opc_register_names[i] + ",L1";
                Console.WriteLine( "-> #{0}: \"{1}\"", i, opc_itemname );
                opc_items[i]            = new Opc.Da.Item();
                opc_items[i].ItemName   =  opc_itemname;
            }
            Console.WriteLine( "OPC items OLD: \"{0}\"", opc_items.ToString() );
            opc_items = opc_group.AddItems( opc_items );
            Console.WriteLine( "OPC items NEW: \"{0}\"", opc_items.ToString() );

            Console.WriteLine("OPC group \"{0}\" now contains {1} items:\r\n{2}", opc_group.Name, opc_group.Items.Length, opc_group.ToString() );

            Console.WriteLine("Setting callback for OPC group \"{0}\"...", opc_group.Name);
            // Subscribed after the items are added, so the Refresh in ReadFirstValues already
            // reaches this handler.
            opc_group.DataChanged += new Opc.Da.DataChangedEventHandler( callback_group_data_changed );
            Console.WriteLine("OPC initialization is complete!", opc_group.Name);
        }

        //
        // Perform manual OPC read of current values
        //
        private static void ReadFirstValues()
        {
            try {
                // Refresh asks the server to push current values through DataChanged, so the first
                // output file is written by the callback rather than here.
                opc_group.Refresh();
            }
            catch(Exception ex) {
                Console.WriteLine( "OPC call to Refresh() has failed, but attempting to continue:\r\n{0}", ex.ToString() );
            }
        }

        //
        // Execute all startup methods, logging and rethrowing any failure
        //
        private static void Startup()
        {
            try {
                ReadXmlConfig();
                InitializeOpc();
            }
            catch (Exception ex) {
                Console.WriteLine("OPC Console caught an exception during startup:\r\n{0}", ex.ToString());
                // Rethrown so Main stops before polling when config or connection fails.
                throw;
            }
        }

        //
        // Busy loop to stay alive infinitely; i.e. as long as GMM keeps us started
        //
        private static void LoopForever()
        {
            // before starts empty, so the first pass always takes the else branch and prints a
            // timestamp.
            string now    = "";
            string before = "";

            while(true) {
                now = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
                // The stamp has minute resolution: while it matches, one dot is printed per
                // second; when it changes, a new line starts with the new stamp.
                if (before == now) {
                    Console.Write(".");     // One per second
                } else {
                    Console.WriteLine();
                    Console.Write( "{0} ", now );
                    before = now;      // One YYYY-MM-DD HH:MM stamp each minute
                }
                System.Threading.Thread.Sleep(1 * 1000);
            }
        }

        //
        // Callback required by OPC; invoked whenever group data values change
        //
        private static void callback_group_data_changed( object          subscriptionHandle,
                                                         object          requestHandle, 
                                                         Opc.Da.ItemValueResult[] values  )
        {
            // Incremented once per callback, however many values it carries.
            sequence_id++;
            Console.WriteLine( "\r\n{0}: OPC data change callback invoked:  {1} values", sequence_id, values.Length );
            for(int i=0; i<values.Length; i++) {
                // Each value has its own try so one bad entry (for example a null Value, whose
                // ToString throws) does not drop the rest of the batch.
                try {
                    var reg = values[i].ItemName;
                    var val = values[i].Value.ToString();
                    Console.WriteLine( "{0}: \"{1}\" = \"{2}\"", sequence_id, reg, val );
                    register_mapping[ reg ] = val;
                }
                catch(Exception ex) {
                    Console.WriteLine( "OPC data change callback caught an exception while processing index #{0}:\r\n{1}", i, ex.ToString() );
                }
            }
            // Rewrites the file even if every value failed, so the sequence number still advances
            // on disk.
            write_output_file();
        }

        //
        // Write global output dictionary to disk in format: 'MOIST=136.613\r\nBNRP=86.7564\r\n...etc.'
        //
        private static void write_output_file()
        {
          Console.WriteLine("{0}: saving {1} entries to OPC output file {2}", sequence_id, register_mapping.Count, xml_opc_output_filename);
          try {
            // With sequence 5 and mapping {A=1, B=2} the text is "5\r\nA=1\r\nB=2\r\n"; the file
            // holds every register seen so far, not just this batch.
            string data_text = sequence_id.ToString() + "\r\n";
            foreach(var (k,v) in register_mapping) {
              data_text += k+"="+v+"\r\n";
            }
            // WriteAllText replaces the whole file each time rather than appending.
            System.IO.File.WriteAllText( xml_opc_output_filename, data_text );
          }
          catch(Exception ex) {
            Console.WriteLine("OPC write_output_file() caught an exception:\r\n{0}", ex.ToString());
          }
        }

        static void Main(string[] args)
        {
            Console.WriteLine("OPC Console for GMM started at {0}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            xml_filename = @"C:\ProgramData\SolrotoMoistureMeter\SolrotoMoistureMeter.cfg";
            if (args.Length > 0) {
              // The first command-line argument, if given, overrides the default config path.
              xml_filename = args[0];
            }
            Startup();
            ReadFirstValues();
            // Never returns; the process runs until it is stopped from outside.
            LoopForever();
        }
    }
}
