/*
 * Connects a .NET client to a robot controller over TCP, exchanging whole XML documents rooted in
 * RACData. Public command methods rewrite fields of one shared outgoing XML template loaded from
 * RACData.xml and raise a ready flag. A single background thread accepts one connection and
 * collects incoming ASCII text until a full document has arrived. It then raises typed events
 * according to the document's MsgType, and sends the template if the flag is set. ConnectAndListen
 * must run before any command method, because it loads the template every command writes into. All
 * callbacks and the final connection-lost notice run on the receiver thread, and all but the
 * position and joints callbacks stop once AbortRobotProgram sets the shutdown flag.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Xml;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;
using System.IO;
using System.Configuration;

namespace KukaCoreInterface
{
    /// <summary>
    /// Orientation is delivered as rx, ry, rz, which the receive path fills from the C, B and A
    /// elements in that order. Status and turn are passed on as integers, and motionComplete is
    /// true only for MsgType 2 replies.
    /// </summary>
    public delegate void UpdatePositionHandler(double x, double y, double z, double rx, double ry, double rz, int status, int turn, bool motionComplete);
    /// <summary>
    /// Six joint values A1 to A6 in order; motionComplete follows the same rule as the position
    /// callback.
    /// </summary>
    public delegate void UpdateJointsHandler(double a1, double a2, double a3, double a4, double a5, double a6, bool motionComplete);
    /// <summary>
    /// Combines the joint and Cartesian data of one reply; the Cartesian part uses the same C, B, A
    /// to rx, ry, rz mapping.
    /// </summary>
    public delegate void UpdateFullPositionHandler(double a1, double a2, double a3, double a4, double a5, double a6, double x, double y, double z, double rx, double ry, double rz, int status, int turn, bool motionComplete);
    /// <summary>
    /// Fourteen limits in minus/plus pairs. FireJointRangeUpdate fills them in order from XPos,
    /// YPos, ZPos, APos, BPos, CPos, A1 to A6, JtVelocity and JtAcceleration of a MsgType 12 reply,
    /// so j1Minus receives XPos and j7Plus receives JtAcceleration.
    /// </summary>
    public delegate void UpdateJointRangeInfoHandler(double j1Minus, double j1Plus, double j2Minus, double j2Plus, double j3Minus, double j3Plus, double j4Minus, double j4Plus, double j5Minus, double j5Plus, double j6Minus, double j6Plus, double j7Minus, double j7Plus);
    /// <summary>
    /// The receiver thread raises it only with false, when the connection ends without a requested
    /// shutdown.
    /// </summary>
    public delegate void ConnectionStatusChangeHandler(bool connected);
    /// <summary>
    /// Result of a MsgType 13 request sent by DoForwardKinematics, with orientation mapped like the
    /// position callback.
    /// </summary>
    public delegate void ForwardKinematicsHandler(double x, double y, double z, double rx, double ry, double rz, int status, int turn);
    /// <summary>
    /// Joint result of a MsgType 14 request sent by DoInverseKinematics.
    /// </summary>
    public delegate void InverseKinematicsHandler(double a1, double a2, double a3, double a4, double a5, double a6);
    /// <summary>
    /// Result of a MsgType 15 request: a frame in x to rz, with rx from CPos and rz from APos,
    /// followed by the A1 to A6 values of the same reply.
    /// </summary>
    public delegate void UpdateToolFrameHandler(double x, double y, double z, double rx, double ry, double rz, double a1, double a2, double a3, double a4, double a5, double a6);

    /// <summary>
    /// Holds one connection's state. The public command methods run on the caller's thread and only
    /// edit SendXML under the instance lock, while MsgReceiverThread does all socket I/O and raises
    /// every event.
    /// </summary>
    public class KukaCore
    {

        /// <summary>
        /// Readable progress and error text, written by SetStatus from the receiver thread and read
        /// by IsConnected; it holds only the latest message.
        /// </summary>
        string sConnectionState = "";

        // Events
        private event UpdatePositionHandler sPositionCallback;
        private event UpdateJointsHandler sJointsCallback;
        private event UpdateFullPositionHandler sFullPositionCallback;
        private event UpdateJointRangeInfoHandler sJointRangeCallback;
        private event ConnectionStatusChangeHandler sConnectionStatusCallback;
        private event ForwardKinematicsHandler sForwardKinematicsCallback;
        private event InverseKinematicsHandler sInverseKinematicsCallback;
        private event UpdateToolFrameHandler sToolFrameCallback;
        private System.ComponentModel.BackgroundWorker backgroundWorker1;

        /// <summary>
        /// Set true by the receiver thread once Accept returns a connected socket, and back to
        /// false when the receive loop ends; IsConnected reports it.
        /// </summary>
        private bool bConnected;
        /// <summary>
        /// Set by AbortRobotProgram and never cleared in this class. Once set, most Fire methods
        /// return without raising, the receive loop ends after the pending message is sent, and the
        /// connection-lost notice is skipped.
        /// </summary>
        private bool shuttingDown;
        /// <summary>
        /// Stop flag for the receiver thread, checked at the top of both wait loops.
        /// ConnectAndListen and the user-termination path reset it to false, and it is set true
        /// whenever the receive loop ends, which makes AbortRobotProgram return early afterwards.
        /// </summary>
        public bool bAbortRcvThread;
        /// <summary>
        /// Each command method sets this after editing SendXML; the receiver thread clears it under
        /// the same lock and sends the document once. Commands issued before the thread sends share
        /// one send, so only the last MsgType written goes out.
        /// </summary>
        public bool bDataReadyToSend;
        private bool ProgramRunning;
        private Thread RcvThread;
        /// <summary>
        /// Single outgoing template shared by all commands; fields that the current command does
        /// not touch keep their values from earlier commands and are sent again.
        /// </summary>
        private XmlDocument SendXML;

        /// <summary>
        /// Handlers are added and removed under the instance lock but invoked on the receiver
        /// thread, so handlers that touch Windows Forms controls need to marshal back to the UI
        /// thread.
        /// </summary>
        public event UpdatePositionHandler PositionUpdateCallback
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { sPositionCallback += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { sPositionCallback -= value; }
        }

        public event UpdateJointsHandler JointsUpdateCallback
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { sJointsCallback += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { sJointsCallback -= value; }
        }

        public event UpdateFullPositionHandler FullPositionUpdateCallback
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { sFullPositionCallback += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { sFullPositionCallback -= value; }
        }

        public event UpdateJointRangeInfoHandler JointRangeInfoCallback
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { sJointRangeCallback += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { sJointRangeCallback -= value; }
        }

        public event ConnectionStatusChangeHandler ConnectionStatusCallback
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { sConnectionStatusCallback += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { sConnectionStatusCallback -= value; }
        }

        public event ForwardKinematicsHandler ForwardKinematicsCallback
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { sForwardKinematicsCallback += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { sForwardKinematicsCallback -= value; }
        }

        public event InverseKinematicsHandler InverseKinematicsCallback
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { sInverseKinematicsCallback += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { sInverseKinematicsCallback -= value; }
        }

        public event UpdateToolFrameHandler ToolFrameInfoCallback
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { sToolFrameCallback += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { sToolFrameCallback -= value; }
        }

        //Test function, to see if the DLL has been successfully loaded
        public bool TellMeSomething(string something)
        {
            // Raises a position event from fixed sample strings; because A and C are swapped on
            // the way out, a listener sees rx 180.321 and rz 45.5.
            FirePositionUpdate("1.1", "2.2", "3.3", "45.5", "90.9058", "180.321", "5", "18", false);
            return true;
        }

        //Fires off an event for the Position Update
        private void FirePositionUpdate(string x, string y, string z, string A, string B, string C, string Status, string Turn, bool motionComplete)
        {
            if (sPositionCallback != null)
            {
                // C is passed as rx and A as rz, the mirror of how DriveToRobotPosition writes rz
                // into APos and rx into CPos.
                sPositionCallback(Convert.ToDouble(x),
                                  Convert.ToDouble(y),
                                  Convert.ToDouble(z),
                                  Convert.ToDouble(C),
                                  Convert.ToDouble(B),
                                  Convert.ToDouble(A),
                                  Convert.ToInt32(Status),
                                  Convert.ToInt32(Turn),
                                  motionComplete);
            }
        }

        //Fires off an event for the Joints Update
        private void FireJointsUpdate(string a1, string a2, string a3, string a4, string a5, string a6, bool motionComplete)
        {
            // Like FirePositionUpdate, this is not gated on shuttingDown, so joint updates still
            // reach listeners while a shutdown is pending.
            if (sJointsCallback != null)
            {
                sJointsCallback(Convert.ToDouble(a1),
                                Convert.ToDouble(a2),
                                Convert.ToDouble(a3),
                                Convert.ToDouble(a4),
                                Convert.ToDouble(a5),
                                Convert.ToDouble(a6), motionComplete);
            }
        }

        private void FireFullPositionUpdate(string a1, string a2, string a3, string a4, string a5, string a6,
                                            string x, string y, string z, string A, string B, string C,
                                            string Status, string Turn, bool motionComplete)
        {
            // Once a shutdown is requested this event is no longer raised, though
            // FirePositionUpdate and FireJointsUpdate in the same dispatch still are.
            if (shuttingDown)
            {
                return;
            }

            if (sFullPositionCallback != null)
            {
                // Joints come first, then x, y, z, then C, B, A as rx, ry, rz; Status and Turn
                // must be whole numbers or Convert.ToInt32 throws.
                sFullPositionCallback(Convert.ToDouble(a1),
                                Convert.ToDouble(a2),
                                Convert.ToDouble(a3),
                                Convert.ToDouble(a4),
                                Convert.ToDouble(a5),
                                Convert.ToDouble(a6),
                                 Convert.ToDouble(x),
                                  Convert.ToDouble(y),
                                  Convert.ToDouble(z),
                                  Convert.ToDouble(C),
                                  Convert.ToDouble(B),
                                  Convert.ToDouble(A),
                                  Convert.ToInt32(Status),
                                  Convert.ToInt32(Turn),
                                motionComplete);
            }
        }

        private void FireJointRangeUpdate(string a1, string a2, string a3, string a4, string a5, string a6,
                                            string x, string y, string z, string A, string B, string C,
                                            string JtVelocity, string JtAcceleration)
        {
            if (shuttingDown)
            {
                return;
            }

            if (sJointRangeCallback != null)
            {
                // Cartesian fields come first, then joints, in the delegate's minus/plus order: x
                // to j1Minus, y to j1Plus, z to j2Minus, A to j2Plus, B to j3Minus, C to j3Plus,
                // A1 to j4Minus and so on. Here A and C keep their order, unlike in the position
                // callbacks.
                sJointRangeCallback(Convert.ToDouble(x),
                                    Convert.ToDouble(y),
                                    Convert.ToDouble(z),
                                    Convert.ToDouble(A),
                                    Convert.ToDouble(B),
                                    Convert.ToDouble(C),
                                    Convert.ToDouble(a1),
                                    Convert.ToDouble(a2),
                                    Convert.ToDouble(a3),
                                    Convert.ToDouble(a4),
                                    Convert.ToDouble(a5),
                                    Convert.ToDouble(a6),
                                    Convert.ToDouble(JtVelocity),
                                    Convert.ToDouble(JtAcceleration));
            }
        }

        private void FireForwardKinematicsUpdate(string x, string y, string z, string A, string B, string C, string Status, string Turn)
        {
            if (shuttingDown)
            {
                return;
            }

            if (sForwardKinematicsCallback != null)
            {
                // Same C-to-rx and A-to-rz mapping as the position callbacks.
                sForwardKinematicsCallback(Convert.ToDouble(x), Convert.ToDouble(y), Convert.ToDouble(z), Convert.ToDouble(C), Convert.ToDouble(B), Convert.ToDouble(A), Convert.ToInt32(Status), Convert.ToInt32(Turn));
            }
        }

        private void FireInverseKinematicsUpdate(string a1, string a2, string a3, string a4, string a5, string a6)
        {
            if (shuttingDown)
            {
                return;
            }

            if (sInverseKinematicsCallback != null)
            {
                sInverseKinematicsCallback(Convert.ToDouble(a1), Convert.ToDouble(a2), Convert.ToDouble(a3), Convert.ToDouble(a4), Convert.ToDouble(a5), Convert.ToDouble(a6));
            }
        }

        private void FireToolFrameUpdate(string x, string y, string z, string A, string B, string C, string a1, string a2, string a3, string a4, string a5, string a6)
        {
            if (shuttingDown)
            {
                return;
            }

            if (sToolFrameCallback != null)
            {
                // The frame uses the C-to-rx, A-to-rz mapping; the joint values follow unchanged.
                sToolFrameCallback(Convert.ToDouble(x), Convert.ToDouble(y), Convert.ToDouble(z), Convert.ToDouble(C), Convert.ToDouble(B), Convert.ToDouble(A), Convert.ToDouble(a1), Convert.ToDouble(a2), Convert.ToDouble(a3), Convert.ToDouble(a4), Convert.ToDouble(a5), Convert.ToDouble(a6));
            }
        }

        private void FireConnectionStatusUpdate(bool connected)
        {
            // Raised on the receiver thread just before the closing message box.
            if (sConnectionStatusCallback != null)
            {
                sConnectionStatusCallback(connected);
            }
        }

        /// <summary>
        /// Call once before any command method: it loads the template they edit, then starts the
        /// receiver thread that binds, waits for the controller and serves it. Load throws if the
        /// file is missing or not well-formed, and in that case no thread starts.
        /// </summary>
        public void ConnectAndListen()
        {

            // Both flags are reset so a new session starts clean after a previous one ended with
            // bAbortRcvThread set true.
            bConnected = false;
            bAbortRcvThread = false;

            //load the XML Document and get the control nodes
            SendXML = new XmlDocument();
            // Keeping whitespace makes the outgoing text match the file's layout rather than a
            // reformatted version.
            SendXML.PreserveWhitespace = true;
            // The path is relative to the process working directory.
            SendXML.Load(".\\RACData.xml");

            //start the connection thread, will wait for connection, then service it
            RcvThread = new Thread(new ThreadStart(MsgReceiverThread));
            RcvThread.Start();

            this.backgroundWorker1 = new System.ComponentModel.BackgroundWorker();
            this.backgroundWorker1.RunWorkerAsync();
        }

        /// <summary>
        /// Last values set through the Set...Pct methods, starting at 20. Each speed command writes
        /// all four, and the move commands copy the matching pair into SendXML.
        /// </summary>
        double VelocityPct = 20;
        double AccelerationPct = 20;
        double JtVelocityPct = 20;
        double JtAccelerationPct = 20;

        private void SetStatus(string text)
        {
            lock (sConnectionState)
            {
                sConnectionState = text;
            }
        }

        /// <summary>
        /// Does not wait for or query the controller: it copies the latest status text into state
        /// and returns the flag set by the receiver thread.
        /// </summary>
        public bool IsConnected(ref string state)
        {
            state = sConnectionState;
            return bConnected;
        }

        /// <summary>
        /// Marks the session as shutting down and queues MsgType 6. The receive loop sends the
        /// message at the end of a pass, then ends quietly without the connection-lost notice on a
        /// later pass that receives data with nothing pending.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void AbortRobotProgram()
        {
            shuttingDown = true;
            // bAbortRcvThread is true once the receive loop has ended, so no thread is left to
            // send the message and only the shutdown flag is set.
            if (bAbortRcvThread == true)
            {
                return;
            }
            XmlNodeList msgType = SendXML.GetElementsByTagName("MsgType");
            msgType[0].InnerText = "6";

            bDataReadyToSend = true;
        }

        /// <summary>
        /// Runs the whole session on its own thread. It sets up a listener on the configured
        /// address and port 6008, waits for one client and closes the listener. It then alternates
        /// between reading and dispatching incoming XML and sending the pending outgoing document
        /// until the peer closes, a socket error occurs or a stop is requested.
        /// </summary>
        private void MsgReceiverThread()
        {

            SetStatus("Initializing connection...");

            Socket listener;
            Socket handler = null;
            // Receive buffer of 1024 bytes; longer documents arrive over several passes and are
            // joined in data.
            byte[] bytes = new Byte[1024];
            IPHostEntry ipHostInfo;
            IPEndPoint localEndPoint = null;

            string IP_ADDRESS;
            int PORT_NUMBER;

            try
            {
                // The bind address comes from the IP_ADDRESS app setting, with a fixed fallback
                // when the key is absent; an unparsable value throws here and ends the thread with
                // a status message.
                IP_ADDRESS = ConfigurationManager.AppSettings["IP_ADDRESS"] ?? "192.168.0.50";
                PORT_NUMBER = 6008;
                ipHostInfo = Dns.GetHostEntry(Dns.GetHostName());
                IPAddress ipAddress = IPAddress.Parse(IP_ADDRESS);
                localEndPoint = new IPEndPoint(ipAddress, PORT_NUMBER);

                // Create a TCP/IP socket.  
                listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            }
            catch (Exception e)
            {
                SetStatus("Server Thread failed to create listener socket.  Error: " + e.Message);
                return;
            }

            SetStatus("Waiting for connection...");

            try
            {
                // Bind the socket to the local endpoint and listen for incoming connections.
                listener.Bind(localEndPoint);
                // Backlog of one: only a single controller connection is served.
                listener.Listen(1);
                // Non-blocking, so Accept throws WouldBlock instead of waiting, which lets the
                // loop below notice bAbortRcvThread; the loop retries at once without pausing.
                listener.Blocking = false;
            }
            catch (Exception e)
            {
                SetStatus("Server Thread failed to create socket.  Error: " + e.Message);
                if (listener != null)
                {
                    listener.Close();
                }
                return;
            }

            //  Await a connection from the client
            while ((bAbortRcvThread == false) && (bConnected == false))
            {
                try
                {
                    // Accept either returns a socket or throws; the null and not-connected checks
                    // end the thread with a numbered status text.
                    handler = listener.Accept();
                    if (handler == null)
                    {
                        SetStatus("Error establishing connection (1).  Server Terminated.");
                        listener.Close();
                        return;
                    }
                    else
                    {
                        if (!handler.Connected)
                        {
                            SetStatus("Error establishing connection (2).  Server Terminated.");
                            listener.Close();
                            return;
                        }
                        else
                        {
                            SetStatus("Handler Socket Connected");
                            bConnected = true;
                        }
                    }
                }
                catch (SocketException se)
                {
                    // WouldBlock only means no client is waiting yet, so the loop tries again; any
                    // other socket error ends the thread.
                    if (se.SocketErrorCode != SocketError.WouldBlock)
                    {
                        SetStatus("Server Thread failed to create socket.  Error: " + se.Message);
                        if (listener != null)
                        {
                            listener.Close();
                        }
                        if (handler != null)
                        {
                            handler.Close();
                        }
                        return;
                    }
                }
                catch (Exception e)
                {
                    SetStatus("Server Thread failed to create socket.  Error: " + e.Message);
                    if (listener != null)
                    {
                        listener.Close();
                    }
                    if (handler != null)
                    {
                        handler.Close();
                    }
                    return;
                }
            }

            // A stop was requested before any client connected; the flag is reset to false here,
            // so the thread's exit leaves no stop request behind.
            if (bAbortRcvThread == true)
            {
                SetStatus("Server Thread terminated by user.");
                bAbortRcvThread = false;
                if (listener != null)
                {
                    listener.Close();
                }
                if (handler != null)
                {
                    handler.Close();
                }
                return;
            }

            SetStatus("Connection established.");

            // Only one connection is served, so the listener is closed as soon as a client is
            // accepted.
            listener.Close();

            // Collects received text across passes until a complete document is present.
            string data = null;


            // An incoming connection needs to be processed.  
            while (bAbortRcvThread == false)
            {
                try
                {
                    // Returns 0 when the peer closes the connection in an orderly way, which ends
                    // the session.
                    int bytesRec = handler.Receive(bytes);
                    if (bytesRec == 0)
                    {
                        break;
                    }

                    // After AbortRobotProgram, the loop stays only until the queued message has
                    // been sent; the first pass with data and nothing pending ends the session.
                    if (shuttingDown == true && bDataReadyToSend == false)
                    {
                        bAbortRcvThread = true;
                        break;
                    }


                    // Example: if one pass yields "<RACData><MsgType>3" and the next brings the
                    // rest including "</RACData>", the second pass finds the marker in the joined
                    // text and parses it. The whole buffer must be exactly one document; any text
                    // after the closing tag makes it ill-formed, and the generic catch then
                    // empties data.
                    data = data + Encoding.ASCII.GetString(bytes, 0, bytesRec);
                    if (data.LastIndexOf("/RACData") != -1)
                    {
                        XmlDocument RcvXml = new XmlDocument();
                        // With no resolver, external entities and DTD references in incoming text
                        // are not fetched.
                        RcvXml.XmlResolver = null;
                        RcvXml.InnerXml = data;

                        // Each lookup searches the whole received document. An element absent from
                        // a reply yields an empty list whose [0] is null, so a case that reads it
                        // throws and the generic catch discards the message.
                        XmlNodeList msgType = RcvXml.GetElementsByTagName("MsgType");
                        XmlNodeList progNum = RcvXml.GetElementsByTagName("ProgNum");
                        XmlNodeList InspectionIndex = RcvXml.GetElementsByTagName("InspectionIndex");
                        XmlNodeList position = RcvXml.GetElementsByTagName("Position");
                        XmlNodeList x = RcvXml.GetElementsByTagName("XPos");
                        XmlNodeList y = RcvXml.GetElementsByTagName("YPos");
                        XmlNodeList z = RcvXml.GetElementsByTagName("ZPos");
                        XmlNodeList A = RcvXml.GetElementsByTagName("APos");
                        XmlNodeList B = RcvXml.GetElementsByTagName("BPos");
                        XmlNodeList C = RcvXml.GetElementsByTagName("CPos");
                        XmlNodeList Closure = RcvXml.GetElementsByTagName("Closure");
                        XmlNodeList Status = RcvXml.GetElementsByTagName("Status");
                        XmlNodeList Turn = RcvXml.GetElementsByTagName("Turn");
                        XmlNodeList Joints = RcvXml.GetElementsByTagName("Joints");
                        XmlNodeList A1 = RcvXml.GetElementsByTagName("A1");
                        XmlNodeList A2 = RcvXml.GetElementsByTagName("A2");
                        XmlNodeList A3 = RcvXml.GetElementsByTagName("A3");
                        XmlNodeList A4 = RcvXml.GetElementsByTagName("A4");
                        XmlNodeList A5 = RcvXml.GetElementsByTagName("A5");
                        XmlNodeList A6 = RcvXml.GetElementsByTagName("A6");
                        XmlNodeList Velocity = RcvXml.GetElementsByTagName("Velocity");
                        XmlNodeList Acceleration = RcvXml.GetElementsByTagName("Acceleration");
                        XmlNodeList JtVelocity = RcvXml.GetElementsByTagName("JtVelocity");
                        XmlNodeList JtAcceleration = RcvXml.GetElementsByTagName("JtAcceleration");
                        XmlNodeList AtHome = RcvXml.GetElementsByTagName("AtHome");
                        XmlNodeList AtStart = RcvXml.GetElementsByTagName("AtStart");
                        XmlNodeList Error = RcvXml.GetElementsByTagName("Error");
                        XmlNodeList MsgCount = RcvXml.GetElementsByTagName("MsgCount");

                        // A missing or non-numeric MsgType throws and the message is dropped by
                        // the generic catch; codes without a case fall to default and are ignored.
                        int nMsgType = Int32.Parse(msgType[0].InnerText);
                        switch (nMsgType)
                        {
                            // Cases 1 and 3 raise the same three events with motionComplete false,
                            // in the order full position, position, joints; case 1 also sets the
                            // ready status text.
                            case 1:
                                FireFullPositionUpdate(A1[0].InnerText, A2[0].InnerText, A3[0].InnerText, A4[0].InnerText, A5[0].InnerText, A6[0].InnerText, x[0].InnerText, y[0].InnerText, z[0].InnerText, A[0].InnerText, B[0].InnerText, C[0].InnerText, Status[0].InnerText, Turn[0].InnerText, false);
                                FirePositionUpdate(x[0].InnerText, y[0].InnerText, z[0].InnerText, A[0].InnerText, B[0].InnerText, C[0].InnerText, Status[0].InnerText, Turn[0].InnerText, false);
                                FireJointsUpdate(A1[0].InnerText, A2[0].InnerText, A3[0].InnerText, A4[0].InnerText, A5[0].InnerText, A6[0].InnerText, false);
                                SetStatus("Program is ready for execution.");
                                break;
                            // Only this code reports motionComplete true to listeners.
                            case 2:
                                FireFullPositionUpdate(A1[0].InnerText, A2[0].InnerText, A3[0].InnerText, A4[0].InnerText, A5[0].InnerText, A6[0].InnerText, x[0].InnerText, y[0].InnerText, z[0].InnerText, A[0].InnerText, B[0].InnerText, C[0].InnerText, Status[0].InnerText, Turn[0].InnerText, true);
                                FirePositionUpdate(x[0].InnerText, y[0].InnerText, z[0].InnerText, A[0].InnerText, B[0].InnerText, C[0].InnerText, Status[0].InnerText, Turn[0].InnerText, true);
                                FireJointsUpdate(A1[0].InnerText, A2[0].InnerText, A3[0].InnerText, A4[0].InnerText, A5[0].InnerText, A6[0].InnerText, true);
                                break;
                            case 3:
                                FireFullPositionUpdate(A1[0].InnerText, A2[0].InnerText, A3[0].InnerText, A4[0].InnerText, A5[0].InnerText, A6[0].InnerText, x[0].InnerText, y[0].InnerText, z[0].InnerText, A[0].InnerText, B[0].InnerText, C[0].InnerText, Status[0].InnerText, Turn[0].InnerText, false);
                                FirePositionUpdate(x[0].InnerText, y[0].InnerText, z[0].InnerText, A[0].InnerText, B[0].InnerText, C[0].InnerText, Status[0].InnerText, Turn[0].InnerText, false);
                                FireJointsUpdate(A1[0].InnerText, A2[0].InnerText, A3[0].InnerText, A4[0].InnerText, A5[0].InnerText, A6[0].InnerText, false);
                                break;
                            // Only clears the running flag; no event is raised.
                            case 4:
                                ProgramRunning = false;
                                break;
                            // Reply to GetJointRanges.
                            case 12:
                                FireJointRangeUpdate(A1[0].InnerText, A2[0].InnerText, A3[0].InnerText, A4[0].InnerText, A5[0].InnerText, A6[0].InnerText, x[0].InnerText, y[0].InnerText, z[0].InnerText, A[0].InnerText, B[0].InnerText, C[0].InnerText, JtVelocity[0].InnerText, JtAcceleration[0].InnerText);
                                SetStatus("Joint Range Info has been retrieved.");
                                break;
                            // Reply to DoForwardKinematics.
                            case 13:
                                FireForwardKinematicsUpdate(x[0].InnerText, y[0].InnerText, z[0].InnerText, A[0].InnerText, B[0].InnerText, C[0].InnerText, Status[0].InnerText, Turn[0].InnerText);
                                break;
                            // Reply to DoInverseKinematics.
                            case 14:
                                FireInverseKinematicsUpdate(A1[0].InnerText, A2[0].InnerText, A3[0].InnerText, A4[0].InnerText, A5[0].InnerText, A6[0].InnerText);
                                break;
                            // Reply to GetRobotTCPFrameInRobotFlangeFrame.
                            case 15:
                                FireToolFrameUpdate(x[0].InnerText, y[0].InnerText, z[0].InnerText, A[0].InnerText, B[0].InnerText, C[0].InnerText, A1[0].InnerText, A2[0].InnerText, A3[0].InnerText, A4[0].InnerText, A5[0].InnerText, A6[0].InnerText);
                                break;
                            default:
                                break;
                        }
                        // Cleared only after a complete document is handled, so the next message
                        // starts from an empty buffer.
                        data = "";
                    }
                }
                catch (SocketException se)
                {
                    // WouldBlock means no data was available on this pass, and the loop goes on to
                    // the send step; any other socket error ends the session.
                    if (se.SocketErrorCode != SocketError.WouldBlock)
                    {
                        break;
                    }
                }
                catch (Exception)
                {
                    // Parse, lookup, conversion and event-handler exceptions all land here; the
                    // buffer is discarded and the connection stays open.
                    data = "";
                }

                // The outgoing document is sent only here, after each receive attempt, so a queued
                // command waits until Receive returns or throws.
                if (bDataReadyToSend == true)
                {
                    string sXmlText = null;
                    // lock(this) takes the same lock as the Synchronized command methods, so the
                    // flag is cleared and the text captured while no command is partway through
                    // editing SendXML.
                    lock (this)
                    {
                        bDataReadyToSend = false;
                        sXmlText = SendXML.InnerXml;
                    }

                    // Encoded as ASCII, as incoming data is decoded, so non-ASCII characters in
                    // the template become '?'.
                    byte[] msg = Encoding.ASCII.GetBytes(sXmlText);
                    try
                    {
                        handler.Send(msg, 0, msg.Length, SocketFlags.None);
                    }
                    catch (SocketException)
                    {
                        // A failed send ends the session like a failed receive.
                        break;
                    }
                }
            }

            if (handler != null)
            {
                handler.Close();
            }

            // Leaves bAbortRcvThread true, so AbortRobotProgram skips queueing until
            // ConnectAndListen resets it.
            bConnected = false;
            bAbortRcvThread = true;

            // A requested shutdown ends silently. Otherwise listeners get false, and a modal box
            // blocks this thread until it is dismissed.
            if (!shuttingDown)
            {
                // Notify the client of the fact.
                FireConnectionStatusUpdate(false);
                MessageBox.Show("Robot Connection Closed");
            }
        }

        /// <summary>
        /// Queues MsgType 11 only; the rest of SendXML keeps values from earlier commands. Returns
        /// true without checking the connection.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public bool HitRobotEStop()
        {
            XmlNodeList msgType = SendXML.GetElementsByTagName("MsgType");
            msgType[0].InnerText = "11";

            bDataReadyToSend = true;

            return true;
        }

        /// <summary>
        /// Queues MsgType 12; the reply arrives later through JointRangeInfoCallback.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public bool GetJointRanges()
        {
            XmlNodeList msgType = SendXML.GetElementsByTagName("MsgType");
            msgType[0].InnerText = "12";

            bDataReadyToSend = true;

            return true;
        }



        /// <summary>
        /// Speed commands all write MsgType 10 with all four percentages, so changing one resends
        /// the others. After SetVelocityPct(50) from the defaults, the document carries Velocity
        /// 50, Acceleration 20, JtVelocity 20 and JtAcceleration 20. The value is formatted with
        /// the current culture.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void SetVelocityPct(double velPct)
        {
            this.VelocityPct = velPct;

            XmlNodeList msgType = SendXML.GetElementsByTagName("MsgType");
            msgType[0].InnerText = "10";
            XmlNodeList Vel = SendXML.GetElementsByTagName("Velocity");
            Vel[0].InnerText = VelocityPct.ToString();
            XmlNodeList Acc = SendXML.GetElementsByTagName("Acceleration");
            Acc[0].InnerText = AccelerationPct.ToString();
            XmlNodeList JtVel = SendXML.GetElementsByTagName("JtVelocity");
            JtVel[0].InnerText = JtVelocityPct.ToString();
            XmlNodeList JtAcc = SendXML.GetElementsByTagName("JtAcceleration");
            JtAcc[0].InnerText = JtAccelerationPct.ToString();


            bDataReadyToSend = true;
        }

        /// <summary>
        /// Same message as SetVelocityPct; only the stored Cartesian acceleration changes.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void SetAccelerationPct(double accelPct)
        {
            this.AccelerationPct = accelPct;

            XmlNodeList msgType = SendXML.GetElementsByTagName("MsgType");
            msgType[0].InnerText = "10";
            XmlNodeList Vel = SendXML.GetElementsByTagName("Velocity");
            Vel[0].InnerText = VelocityPct.ToString();
            XmlNodeList Acc = SendXML.GetElementsByTagName("Acceleration");
            Acc[0].InnerText = AccelerationPct.ToString();
            XmlNodeList JtVel = SendXML.GetElementsByTagName("JtVelocity");
            JtVel[0].InnerText = JtVelocityPct.ToString();
            XmlNodeList JtAcc = SendXML.GetElementsByTagName("JtAcceleration");
            JtAcc[0].InnerText = JtAccelerationPct.ToString();


            bDataReadyToSend = true;
        }
        /// <summary>
        /// Same message as SetVelocityPct; only the stored joint velocity changes.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void SetJtVelocityPct(double velPct)
        {
            this.JtVelocityPct = velPct;

            XmlNodeList msgType = SendXML.GetElementsByTagName("MsgType");
            msgType[0].InnerText = "10";
            XmlNodeList Vel = SendXML.GetElementsByTagName("Velocity");
            Vel[0].InnerText = VelocityPct.ToString();
            XmlNodeList Acc = SendXML.GetElementsByTagName("Acceleration");
            Acc[0].InnerText = AccelerationPct.ToString();
            XmlNodeList JtVel = SendXML.GetElementsByTagName("JtVelocity");
            JtVel[0].InnerText = JtVelocityPct.ToString();
            XmlNodeList JtAcc = SendXML.GetElementsByTagName("JtAcceleration");
            JtAcc[0].InnerText = JtAccelerationPct.ToString();


            bDataReadyToSend = true;
        }

        /// <summary>
        /// Same message as SetVelocityPct; only the stored joint acceleration changes.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void SetJtAccelerationPct(double accelPct)
        {
            this.JtAccelerationPct = accelPct;

            XmlNodeList msgType = SendXML.GetElementsByTagName("MsgType");
            msgType[0].InnerText = "10";
            XmlNodeList Vel = SendXML.GetElementsByTagName("Velocity");
            Vel[0].InnerText = VelocityPct.ToString();
            XmlNodeList Acc = SendXML.GetElementsByTagName("Acceleration");
            Acc[0].InnerText = AccelerationPct.ToString();
            XmlNodeList JtVel = SendXML.GetElementsByTagName("JtVelocity");
            JtVel[0].InnerText = JtVelocityPct.ToString();
            XmlNodeList JtAcc = SendXML.GetElementsByTagName("JtAcceleration");
            JtAcc[0].InnerText = JtAccelerationPct.ToString();


            bDataReadyToSend = true;
        }

        /// <summary>
        /// Requests MsgType 3; the answer comes back as full-position, position and joints events,
        /// not as a return value.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public bool ReadFullRobotPosition()
        {
            XmlNodeList msgType = SendXML.GetElementsByTagName("MsgType");
            msgType[0].InnerText = "3";

            bDataReadyToSend = true;

            return true;
        }

        /// <summary>
        /// Sends the same MsgType 3 request as ReadFullRobotPosition; the pose arrives through
        /// PositionUpdateCallback.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public bool ReadRobotPosition(ref double x, ref double y, ref double z,
                                ref double rx, ref double ry, ref double rz)
        {
            XmlNodeList msgType = SendXML.GetElementsByTagName("MsgType");
            msgType[0].InnerText = "3";

            bDataReadyToSend = true;

            return true;
        }

        /// <summary>
        /// Queues MsgType 8 with a Cartesian target and copies in the stored Cartesian velocity and
        /// acceleration. rz goes to APos and rx to CPos, matching how replies are mapped back, and
        /// joint fields left in SendXML by earlier commands are sent too.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public bool DriveToRobotPosition(double x, double y, double z,
                                        double rx, double ry, double rz,
                                        int status, int turn)
        {
            XmlNodeList msgType = SendXML.GetElementsByTagName("MsgType");
            msgType[0].InnerText = "8";

            XmlNodeList XPosition = SendXML.GetElementsByTagName("XPos");
            XPosition[0].InnerText = x.ToString();
            XmlNodeList YPosition = SendXML.GetElementsByTagName("YPos");
            YPosition[0].InnerText = y.ToString();
            XmlNodeList ZPosition = SendXML.GetElementsByTagName("ZPos");
            ZPosition[0].InnerText = z.ToString();
            XmlNodeList APosition = SendXML.GetElementsByTagName("APos");
            APosition[0].InnerText = rz.ToString();
            XmlNodeList BPosition = SendXML.GetElementsByTagName("BPos");
            BPosition[0].InnerText = ry.ToString();
            XmlNodeList CPosition = SendXML.GetElementsByTagName("CPos");
            CPosition[0].InnerText = rx.ToString();
            XmlNodeList nStatus = SendXML.GetElementsByTagName("Status");
            nStatus[0].InnerText = status.ToString();
            XmlNodeList nTurn = SendXML.GetElementsByTagName("Turn");
            nTurn[0].InnerText = turn.ToString();
            XmlNodeList Vel = SendXML.GetElementsByTagName("Velocity");
            Vel[0].InnerText = VelocityPct.ToString();
            XmlNodeList Acc = SendXML.GetElementsByTagName("Acceleration");
            Acc[0].InnerText = AccelerationPct.ToString();

            bDataReadyToSend = true;

            return true;
        }

        /// <summary>
        /// Same MsgType 3 request; the joint values arrive through JointsUpdateCallback.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public bool GetJoints(ref double j1, ref double j2, ref double j3,
                                    ref double j4, ref double j5, ref double j6)
        {
            XmlNodeList msgType = SendXML.GetElementsByTagName("MsgType");
            msgType[0].InnerText = "3";

            bDataReadyToSend = true;

            return true;
        }

        /// <summary>
        /// Queues MsgType 9 with six joint targets and the stored joint velocity and acceleration
        /// percentages.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public bool MoveJoints(double j1, double j2, double j3,
                                    double j4, double j5, double j6)
        {
            XmlNodeList msgType = SendXML.GetElementsByTagName("MsgType");
            msgType[0].InnerText = "9";

            XmlNodeList A1Position = SendXML.GetElementsByTagName("A1");
            A1Position[0].InnerText = j1.ToString();
            XmlNodeList A2Position = SendXML.GetElementsByTagName("A2");
            A2Position[0].InnerText = j2.ToString();
            XmlNodeList A3Position = SendXML.GetElementsByTagName("A3");
            A3Position[0].InnerText = j3.ToString();
            XmlNodeList A4Position = SendXML.GetElementsByTagName("A4");
            A4Position[0].InnerText = j4.ToString();
            XmlNodeList A5Position = SendXML.GetElementsByTagName("A5");
            A5Position[0].InnerText = j5.ToString();
            XmlNodeList A6Position = SendXML.GetElementsByTagName("A6");
            A6Position[0].InnerText = j6.ToString();
            XmlNodeList JtVel = SendXML.GetElementsByTagName("JtVelocity");
            JtVel[0].InnerText = JtVelocityPct.ToString();
            XmlNodeList JtAcc = SendXML.GetElementsByTagName("JtAcceleration");
            JtAcc[0].InnerText = JtAccelerationPct.ToString();


            bDataReadyToSend = true;

            return true;
        }

        /// <summary>
        /// Queues MsgType 14 with a Cartesian pose using the rz-to-APos, rx-to-CPos mapping; the
        /// joint answer arrives through InverseKinematicsCallback.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public bool DoInverseKinematics(double x, double y, double z, double rx, double ry, double rz, int status, int turn)
        {
            XmlNodeList msgType = SendXML.GetElementsByTagName("MsgType");
            msgType[0].InnerText = "14";

            XmlNodeList XPosition = SendXML.GetElementsByTagName("XPos");
            XPosition[0].InnerText = x.ToString();
            XmlNodeList YPosition = SendXML.GetElementsByTagName("YPos");
            YPosition[0].InnerText = y.ToString();
            XmlNodeList ZPosition = SendXML.GetElementsByTagName("ZPos");
            ZPosition[0].InnerText = z.ToString();
            XmlNodeList APosition = SendXML.GetElementsByTagName("APos");
            APosition[0].InnerText = rz.ToString();
            XmlNodeList BPosition = SendXML.GetElementsByTagName("BPos");
            BPosition[0].InnerText = ry.ToString();
            XmlNodeList CPosition = SendXML.GetElementsByTagName("CPos");
            CPosition[0].InnerText = rx.ToString();
            XmlNodeList nStatus = SendXML.GetElementsByTagName("Status");
            nStatus[0].InnerText = status.ToString();
            XmlNodeList nTurn = SendXML.GetElementsByTagName("Turn");
            nTurn[0].InnerText = turn.ToString();
            bDataReadyToSend = true;

            return true;
        }

        /// <summary>
        /// Queues MsgType 13 with six joint values; the pose answer arrives through
        /// ForwardKinematicsCallback.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public bool DoForwardKinematics(double j1, double j2, double j3, double j4, double j5, double j6)
        {
            XmlNodeList msgType = SendXML.GetElementsByTagName("MsgType");
            msgType[0].InnerText = "13";

            XmlNodeList A1Position = SendXML.GetElementsByTagName("A1");
            A1Position[0].InnerText = j1.ToString();
            XmlNodeList A2Position = SendXML.GetElementsByTagName("A2");
            A2Position[0].InnerText = j2.ToString();
            XmlNodeList A3Position = SendXML.GetElementsByTagName("A3");
            A3Position[0].InnerText = j3.ToString();
            XmlNodeList A4Position = SendXML.GetElementsByTagName("A4");
            A4Position[0].InnerText = j4.ToString();
            XmlNodeList A5Position = SendXML.GetElementsByTagName("A5");
            A5Position[0].InnerText = j5.ToString();
            XmlNodeList A6Position = SendXML.GetElementsByTagName("A6");
            A6Position[0].InnerText = j6.ToString();

            bDataReadyToSend = true;

            return true;
        }

        /// <summary>
        /// Queues MsgType 15; the frame arrives through ToolFrameInfoCallback.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public bool GetRobotTCPFrameInRobotFlangeFrame()
        {
            XmlNodeList msgType = SendXML.GetElementsByTagName("MsgType");
            msgType[0].InnerText = "15";

            bDataReadyToSend = true;

            return true;
        }

        /// <summary>
        /// Queues MsgType 16 with the frame written into the position fields, using the same
        /// rz-to-APos, rx-to-CPos mapping; the receive switch has no case 16, so a reply with that
        /// code raises nothing.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public bool SetRobotTCPFrameInRobotFlangeFrame(double x, double y, double z, double rx, double ry, double rz)
        {
            XmlNodeList msgType = SendXML.GetElementsByTagName("MsgType");
            msgType[0].InnerText = "16";

            XmlNodeList XPosition = SendXML.GetElementsByTagName("XPos");
            XPosition[0].InnerText = x.ToString();
            XmlNodeList YPosition = SendXML.GetElementsByTagName("YPos");
            YPosition[0].InnerText = y.ToString();
            XmlNodeList ZPosition = SendXML.GetElementsByTagName("ZPos");
            ZPosition[0].InnerText = z.ToString();
            XmlNodeList APosition = SendXML.GetElementsByTagName("APos");
            APosition[0].InnerText = rz.ToString();
            XmlNodeList BPosition = SendXML.GetElementsByTagName("BPos");
            BPosition[0].InnerText = ry.ToString();
            XmlNodeList CPosition = SendXML.GetElementsByTagName("CPos");
            CPosition[0].InnerText = rx.ToString();
            bDataReadyToSend = true;

            return true;
        }
    }
}
