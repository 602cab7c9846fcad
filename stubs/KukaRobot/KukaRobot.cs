// KukaRobot: a plain stand-in for the KUKA robot controller's program, not the controller itself.
// It connects to KukaCore as the controller does, prints each RACData message it gets and answers it.
// It has no kinematic model: its pose is its six joint values in order (XPos = A1 ... CPos = A6) and back,
// so moving either moves both, and 13 and 14 compute their answer from what they got that way.
// Usage: mono KukaRobot.exe [host] [port]   (default 127.0.0.1 6008)
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;

namespace KukaCoreInterface
{
    class KukaRobot
    {
        static string Pose = "XPos YPos ZPos APos BPos CPos";
        static string Joints = "A1 A2 A3 A4 A5 A6";
        static string Speeds = "Velocity Acceleration JtVelocity JtAcceleration";
        // j1Minus, j1Plus ... j7Minus, j7Plus, placed in the fields in the order FireJointRangeUpdate reads them
        static string Ranges = Pose + " " + Joints + " JtVelocity JtAcceleration";
        static string[] AxisLimits = { "-185", "185", "-146", "35", "-119", "155", "-350", "350", "-125", "125", "-350", "350", "-185", "185" };

        static string[] JointValues = { "0", "-90", "90", "0", "0", "0" };
        static string[] ToolFrame = { "0", "0", "0", "0", "0", "0" };
        static string[] SpeedValues = { "20", "20", "20", "20" };
        static string Status = "2";
        static string Turn = "0";
        static NetworkStream stream;

        static void Main(string[] args)
        {
            string host = args.Length > 0 ? args[0] : "127.0.0.1";
            int port = args.Length > 1 ? Int32.Parse(args[1]) : 6008;
            TcpClient client = null;
            for (int tries = 1; client == null; tries++)
            {
                try
                {
                    client = new TcpClient(host, port);
                }
                catch (SocketException)
                {
                    if (tries == 120)
                    {
                        throw;
                    }
                    Thread.Sleep(500);
                }
            }
            Console.WriteLine("Connected to " + host + ":" + port);
            stream = client.GetStream();
            SendPosition("1");

            byte[] bytes = new byte[1024];
            string data = "";
            int n;
            while ((n = stream.Read(bytes, 0, bytes.Length)) > 0)
            {
                data += Encoding.ASCII.GetString(bytes, 0, n);
                int end;
                while ((end = data.IndexOf("</RACData>")) != -1)
                {
                    end += "</RACData>".Length;
                    XmlDocument msg = new XmlDocument();
                    msg.LoadXml(data.Substring(0, end));
                    data = data.Substring(end);
                    if (!Answer(msg))
                    {
                        client.Close();
                        Console.WriteLine("Program ended");
                        return;
                    }
                }
            }
            Console.WriteLine("Connection closed by KukaCore");
        }

        static string[] Take(XmlDocument msg, string tags, string type)
        {
            string[] values = tags.Split(' ').Select(tag => msg.GetElementsByTagName(tag)[0].InnerText).ToArray();
            Console.WriteLine("got " + type + ": " + string.Join(" ", tags.Split(' ').Select((tag, i) => tag + "=" + values[i])));
            return values;
        }

        static bool Answer(XmlDocument msg)
        {
            string type = msg.GetElementsByTagName("MsgType")[0].InnerText;
            string[] got;
            switch (type)
            {
                case "3":
                    Take(msg, "MsgType", type);
                    SendPosition("3");
                    break;
                case "8":
                    got = Take(msg, Pose + " Status Turn Velocity Acceleration", type);
                    JointValues = got.Take(6).ToArray();
                    Status = got[6];
                    Turn = got[7];
                    SendPosition("2");
                    break;
                case "9":
                    JointValues = Take(msg, Joints + " JtVelocity JtAcceleration", type).Take(6).ToArray();
                    SendPosition("2");
                    break;
                case "10":
                    SpeedValues = Take(msg, Speeds, type);
                    break;
                case "11":
                    Console.WriteLine("got 11: emergency stop, robot stopped");
                    break;
                case "12":
                    Take(msg, "MsgType", type);
                    Send("12", Ranges, AxisLimits);
                    break;
                case "13":
                    Send("13", Pose, Take(msg, Joints, type));
                    break;
                case "14":
                    Send("14", Joints, Take(msg, Pose + " Status Turn", type).Take(6));
                    break;
                case "15":
                    Take(msg, "MsgType", type);
                    Send("15", Pose + " " + Joints, ToolFrame.Concat(JointValues));
                    break;
                case "16":
                    ToolFrame = Take(msg, Pose, type);
                    break;
                case "6":
                    Take(msg, "MsgType", type);
                    return false;
                default:
                    Take(msg, "MsgType", type);
                    break;
            }
            return true;
        }

        // Sends the joints and the pose, which are the same six values
        static void SendPosition(string type)
        {
            Send(type, Joints + " " + Pose, JointValues.Concat(JointValues));
        }

        // Sends one RACData document: the MsgType, the given fields, and the robot's Status and Turn
        static void Send(string type, string tags, IEnumerable<string> values)
        {
            string fields = string.Concat(tags.Split(' ').Zip(values, (tag, value) => "<" + tag + ">" + value + "</" + tag + ">"));
            byte[] msg = Encoding.ASCII.GetBytes("<RACData><MsgType>" + type + "</MsgType>" + fields + "<Status>" + Status + "</Status><Turn>" + Turn + "</Turn></RACData>");
            stream.Write(msg, 0, msg.Length);
        }
    }
}
