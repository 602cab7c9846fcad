/*
 * Checks KukaCore's commands and events by exchanging RACData XML messages with it over a loopback
 * socket. A test subscribes to an event with a lambda that stores the joined arguments, calls
 * Connect, makes a KukaCore call and checks the fields that Read gets. It then Sends the robot's
 * answer and uses WaitFor until the event has set its string. xUnit makes a new instance for each
 * test, so each test has its own KukaCore and receive buffer. Pose angles go out reversed: rx, ry
 * and rz travel as CPos, BPos and APos, as the expected strings show.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Xunit;

namespace KukaCoreInterface
{
    // Each test plays the robot controller's side itself, as a TCP client of KukaCore on 127.0.0.1:6008
    public class KukaCoreTests : IDisposable
    {
        const string Pose = "XPos YPos ZPos APos BPos CPos";
        const string Joints = "A1 A2 A3 A4 A5 A6";

        KukaCore core = new KukaCore();
        /// <summary>
        /// Null until Connect succeeds. A test that drops the connection sets it back to null, so
        /// Dispose neither aborts nor reads from it.
        /// </summary>
        TcpClient robot;
        /// <summary>
        /// Holds bytes received past the end of the last message Read returned. Several messages
        /// can arrive in one read, so the rest waits here for the next Read.
        /// </summary>
        string data = "";

        /// <summary>
        /// A string[] argument binds as the params array itself through array covariance, so Values
        /// joins its elements. Doubles format with the current culture, so the expected strings
        /// assume a '.' decimal separator.
        /// </summary>
        static string Join(params object[] values)
        {
            return string.Join(" ", values);
        }

        /// <summary>
        /// SpinUntil polls for up to 5000 ms. The value is read again after the check, so it is
        /// whatever the last event had set by then.
        /// </summary>
        static string WaitFor(Func<string> value)
        {
            Assert.True(SpinWait.SpinUntil(() => value() != null, 5000));
            return value();
        }

        /// <summary>
        /// Pairs each tag with values[i], e.g. Fields("A1 A2", 1, 2) gives
        /// "&lt;A1&gt;1&lt;/A1&gt;&lt;A2&gt;2&lt;/A2&gt;". values must have at least as many items
        /// as tags, and any extra ones are ignored.
        /// </summary>
        static string Fields(string tags, params object[] values)
        {
            return string.Concat(tags.Split(' ').Select((tag, i) => "<" + tag + ">" + values[i] + "</" + tag + ">"));
        }

        /// <summary>
        /// Takes the first element with each tag anywhere in the document. A missing tag gives a
        /// null node and so a NullReferenceException, which fails the test.
        /// </summary>
        static string Values(XmlDocument doc, string tags)
        {
            return Join(tags.Split(' ').Select(tag => doc.GetElementsByTagName(tag)[0].InnerText).ToArray());
        }

        /// <summary>
        /// listening runs after ConnectAndListen returns but before any robot connects. The connect
        /// is retried for up to 5 s because the listener may not be accepting yet.
        /// </summary>
        void Connect(Action listening = null)
        {
            core.ConnectAndListen();
            if (listening != null)
            {
                listening();
            }
            Assert.True(SpinWait.SpinUntil(() =>
            {
                try
                {
                    robot = new TcpClient("127.0.0.1", 6008);
                    return true;
                }
                catch (SocketException)
                {
                    return false;
                }
            }, 5000));
        }

        /// <summary>
        /// Adds no Status or Turn. Messages go out back to back, so KukaCore must find each end tag
        /// itself.
        /// </summary>
        void Send(int msgType, string fields)
        {
            byte[] msg = Encoding.ASCII.GetBytes("<RACData><MsgType>" + msgType + "</MsgType>" + fields + "</RACData>");
            robot.GetStream().Write(msg, 0, msg.Length);
        }

        /// <summary>
        /// Poll waits up to 5,000,000 microseconds, which is 5 s, and a read of 0 bytes means
        /// KukaCore closed the connection. Only the first whole message is parsed; the rest stays
        /// in data.
        /// </summary>
        XmlDocument Read()
        {
            byte[] bytes = new byte[1024];
            while (data.IndexOf("</RACData>") == -1)
            {
                Assert.True(robot.Client.Poll(5000000, SelectMode.SelectRead));
                int n = robot.GetStream().Read(bytes, 0, bytes.Length);
                Assert.NotEqual(0, n);
                data += Encoding.ASCII.GetString(bytes, 0, n);
            }
            int end = data.IndexOf("</RACData>") + "</RACData>".Length;
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(data.Substring(0, end));
            data = data.Substring(end);
            return doc;
        }

        // Closes the library's "Robot Connection Closed" message box, if one is open, and ends the robot program
        public void Dispose()
        {
            // ToArray copies the list because closing a form removes it from OpenForms. Invoke
            // runs Close on the form's own thread and needs the form's handle to be created.
            foreach (Form box in Application.OpenForms.Cast<Form>().ToArray())
            {
                box.Invoke(new MethodInvoker(box.Close));
            }
            // Aborts and waits for message type 6 only while a connection is held.
            if (robot != null)
            {
                core.AbortRobotProgram();
                Assert.Equal("6", Values(Read(), "MsgType"));
                robot.Close();
            }
        }

        [Fact]
        public void TellMeSomethingFiresPositionUpdate()
        {
            string position = null;
            core.PositionUpdateCallback += (x, y, z, rx, ry, rz, status, turn, done) => position = Join(x, y, z, rx, ry, rz, status, turn, done);

            // There is no Connect here. The event has already fired by the time TellMeSomething
            // returns, and its numbers come from KukaCore, not from the argument.
            Assert.True(core.TellMeSomething("hello"));
            Assert.Equal("1.1 2.2 3.3 180.321 90.9058 45.5 5 18 False", position);
        }

        [Fact]
        public void RobotConnectsAndReportsItsPosition()
        {
            string full = null;
            string state = "";
            core.FullPositionUpdateCallback += (a1, a2, a3, a4, a5, a6, x, y, z, rx, ry, rz, status, turn, done) => full = Join(a1, a2, a3, a4, a5, a6, x, y, z, rx, ry, rz, status, turn, done);

            Connect();
            // Type 1 is the robot's first message after connecting. APos 40 and CPos 60 arrive at
            // the event as rz 40 and rx 60.
            Send(1, Fields(Joints + " " + Pose + " Status Turn", 1, 2, 3, 4, 5, 6, 10, 20, 30, 40, 50, 60, 2, 6));

            Assert.Equal("1 2 3 4 5 6 10 20 30 60 50 40 2 6 False", WaitFor(() => full));
            // state is passed as the failure message, so the last reported state shows if the wait
            // times out.
            Assert.True(SpinWait.SpinUntil(() => core.IsConnected(ref state) && state == "Program is ready for execution.", 5000), state);
        }

        [Fact]
        public void ListenerThatCannotBindReportsTheError()
        {
            string state = "";
            TcpListener taken = new TcpListener(IPAddress.Loopback, 6008);
            taken.Start();
            try
            {
                core.ConnectAndListen();
                // The port is already bound, so the listener fails. IsConnected stays false and
                // state holds the error text.
                Assert.True(SpinWait.SpinUntil(() => !core.IsConnected(ref state) && state.StartsWith("Server Thread failed to create socket.  Error: "), 5000), state);
            }
            finally
            {
                taken.Stop();
            }
        }

        [Fact]
        public void ReadPositionFiresAllThreePositionEvents()
        {
            string full = null, position = null, joints = null;
            double j = 0;
            core.FullPositionUpdateCallback += (a1, a2, a3, a4, a5, a6, x, y, z, rx, ry, rz, status, turn, done) => full = Join(a1, a2, a3, a4, a5, a6, x, y, z, rx, ry, rz, status, turn, done);
            core.PositionUpdateCallback += (x, y, z, rx, ry, rz, status, turn, done) => position = Join(x, y, z, rx, ry, rz, status, turn, done);
            core.JointsUpdateCallback += (a1, a2, a3, a4, a5, a6, done) => joints = Join(a1, a2, a3, a4, a5, a6, done);
            Connect();

            Assert.True(core.ReadFullRobotPosition());
            // Each of the three read calls sends its own type 3 request. The ref arguments all
            // share j and are not checked here.
            Assert.Equal("3", Values(Read(), "MsgType"));
            Assert.True(core.ReadRobotPosition(ref j, ref j, ref j, ref j, ref j, ref j));
            Assert.Equal("3", Values(Read(), "MsgType"));
            Assert.True(core.GetJoints(ref j, ref j, ref j, ref j, ref j, ref j));
            Assert.Equal("3", Values(Read(), "MsgType"));
            // One type 3 answer fires all three position events, each with its own share of the
            // fields.
            Send(3, Fields(Joints + " " + Pose + " Status Turn", 1, 2, 3, 4, 5, 6, 10, 20, 30, 40, 50, 60, 2, 6));

            Assert.Equal("1 2 3 4 5 6 10 20 30 60 50 40 2 6 False", WaitFor(() => full));
            Assert.Equal("10 20 30 60 50 40 2 6 False", WaitFor(() => position));
            Assert.Equal("1 2 3 4 5 6 False", WaitFor(() => joints));
        }

        [Fact]
        public void DriveToRobotPositionSendsThePoseAndReportsTheMotionDone()
        {
            string position = null;
            core.PositionUpdateCallback += (x, y, z, rx, ry, rz, status, turn, done) => position = Join(x, y, z, rx, ry, rz, status, turn, done);
            Connect();

            Assert.True(core.DriveToRobotPosition(100, 200, 300, 10, 20, 30, 2, 6));
            // Velocity and Acceleration of 20 are what a new KukaCore sends before any setter is
            // called. rx 10, ry 20 and rz 30 go out as APos 30, BPos 20 and CPos 10.
            Assert.Equal("8 100 200 300 30 20 10 2 6 20 20", Values(Read(), "MsgType " + Pose + " Status Turn Velocity Acceleration"));
            // Type 2 reports the motion as done, so done is True and the reversed angles come back
            // to the event as 10 20 30.
            Send(2, Fields(Pose + " Status Turn", 100, 200, 300, 30, 20, 10, 2, 6) + Fields(Joints, 1, 2, 3, 4, 5, 6));

            Assert.Equal("100 200 300 10 20 30 2 6 True", WaitFor(() => position));

            // Calls made while the library sends: each message it sends is one call's, whole
            for (int i = 1; i <= 2000; i++)
            {
                core.DriveToRobotPosition(i, i, i, i, i, i, i, i);
            }
            string last = null;
            // Reads until the message of the last call, 2000, so that Dispose's abort answer is
            // the next message. All eight fields of each message must be equal, which shows that
            // no message mixes two calls.
            while (last != "2000")
            {
                string[] values = Values(Read(), Pose + " Status Turn").Split(' ');
                Assert.All(values, value => Assert.Equal(values[0], value));
                last = values[0];
            }
        }

        [Fact]
        public void MoveJointsSendsTheJointsAndReportsTheMotionDone()
        {
            string joints = null;
            core.JointsUpdateCallback += (a1, a2, a3, a4, a5, a6, done) => joints = Join(a1, a2, a3, a4, a5, a6, done);
            Connect();

            Assert.True(core.MoveJoints(1, 2, 3, 4, 5, 6));
            // JtVelocity and JtAcceleration are also 20 on a new KukaCore. Joints go out
            // unchanged, unlike pose angles.
            Assert.Equal("9 1 2 3 4 5 6 20 20", Values(Read(), "MsgType " + Joints + " JtVelocity JtAcceleration"));
            Send(2, Fields(Joints + " " + Pose + " Status Turn", 1, 2, 3, 4, 5, 6, 1, 2, 3, 4, 5, 6, 2, 6));

            Assert.Equal("1 2 3 4 5 6 True", WaitFor(() => joints));
        }

        [Fact]
        public void SpeedSettersSendAllFourSpeeds()
        {
            const string Speeds = "MsgType Velocity Acceleration JtVelocity JtAcceleration";
            Connect();

            core.SetVelocityPct(50);
            // Each setter sends type 10 with all four speeds: the new one and the last sent values
            // of the others. The values therefore build up to 50 60 70 80.
            Assert.Equal("10 50 20 20 20", Values(Read(), Speeds));
            core.SetAccelerationPct(60);
            Assert.Equal("10 50 60 20 20", Values(Read(), Speeds));
            core.SetJtVelocityPct(70);
            Assert.Equal("10 50 60 70 20", Values(Read(), Speeds));
            core.SetJtAccelerationPct(80);
            Assert.Equal("10 50 60 70 80", Values(Read(), Speeds));
        }

        [Fact]
        public void HitRobotEStopSendsTheStop()
        {
            Connect();

            Assert.True(core.HitRobotEStop());
            Assert.Equal("11", Values(Read(), "MsgType"));
        }

        [Fact]
        public void GetJointRangesReportsTheFourteenLimitsInOrder()
        {
            string ranges = null;
            core.JointRangeInfoCallback += (j1m, j1p, j2m, j2p, j3m, j3p, j4m, j4p, j5m, j5p, j6m, j6p, j7m, j7p) => ranges = Join(j1m, j1p, j2m, j2p, j3m, j3p, j4m, j4p, j5m, j5p, j6m, j6p, j7m, j7p);
            Connect();

            Assert.True(core.GetJointRanges());
            Assert.Equal("12", Values(Read(), "MsgType"));
            // The fourteen limits travel in the pose, joint, JtVelocity and JtAcceleration fields,
            // in that order. They reach the event as j1m, j1p through j7m, j7p.
            Send(12, Fields(Pose + " " + Joints + " JtVelocity JtAcceleration", -1, 1, -2, 2, -3, 3, -4, 4, -5, 5, -6, 6, -7, 7));

            Assert.Equal("-1 1 -2 2 -3 3 -4 4 -5 5 -6 6 -7 7", WaitFor(() => ranges));
        }

        [Fact]
        public void ForwardKinematicsReportsThePose()
        {
            string pose = null;
            core.ForwardKinematicsCallback += (x, y, z, rx, ry, rz, status, turn) => pose = Join(x, y, z, rx, ry, rz, status, turn);
            Connect();

            Assert.True(core.DoForwardKinematics(1, 2, 3, 4, 5, 6));
            Assert.Equal("13 1 2 3 4 5 6", Values(Read(), "MsgType " + Joints));
            // The answer's APos 30 and CPos 10 reach the event as rz 30 and rx 10.
            Send(13, Fields(Pose + " Status Turn", 100, 200, 300, 30, 20, 10, 2, 6));

            Assert.Equal("100 200 300 10 20 30 2 6", WaitFor(() => pose));
        }

        [Fact]
        public void InverseKinematicsReportsTheJoints()
        {
            string joints = null;
            core.InverseKinematicsCallback += (a1, a2, a3, a4, a5, a6) => joints = Join(a1, a2, a3, a4, a5, a6);
            Connect();

            Assert.True(core.DoInverseKinematics(100, 200, 300, 10, 20, 30, 2, 6));
            // The pose goes out with its angles reversed and with Status and Turn added. The
            // answer needs only the six joints.
            Assert.Equal("14 100 200 300 30 20 10 2 6", Values(Read(), "MsgType " + Pose + " Status Turn"));
            Send(14, Fields(Joints, 1, 2, 3, 4, 5, 6));

            Assert.Equal("1 2 3 4 5 6", WaitFor(() => joints));
        }

        [Fact]
        public void ToolFrameThatWasSetIsReadBack()
        {
            string tool = null;
            core.ToolFrameInfoCallback += (x, y, z, rx, ry, rz, a1, a2, a3, a4, a5, a6) => tool = Join(x, y, z, rx, ry, rz, a1, a2, a3, a4, a5, a6);
            Connect();

            Assert.True(core.SetRobotTCPFrameInRobotFlangeFrame(1, 2, 3, 10, 20, 30));
            // The sent frame is kept so that the same field values can be echoed back as the type
            // 15 answer.
            XmlDocument frame = Read();
            Assert.Equal("16 1 2 3 30 20 10", Values(frame, "MsgType " + Pose));
            Assert.True(core.GetRobotTCPFrameInRobotFlangeFrame());
            Assert.Equal("15", Values(Read(), "MsgType"));
            // Echoing the type 16 fields shows that the round trip restores the order: the event
            // gets 10 20 30 as they were given.
            Send(15, Fields(Pose, Values(frame, Pose).Split(' ')) + Fields(Joints, 4, 5, 6, 7, 8, 9));

            Assert.Equal("1 2 3 10 20 30 4 5 6 7 8 9", WaitFor(() => tool));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void AbortRobotProgramEndsTheConnectionAndAfterwardsSendsNothing(bool beforeTheRobotConnects)
        {
            string status = null;
            string state = "";
            core.ConnectionStatusCallback += connected => status = Join(connected);

            // With true, the abort runs inside Connect, after ConnectAndListen and before the
            // robot connects. With false, the abort goes to a robot that is already connected.
            if (beforeTheRobotConnects)
            {
                // The robot's first message comes in before the abort has gone out; built beforehand, it follows the connect at once
                string position = Fields(Joints + " " + Pose + " Status Turn", 1, 2, 3, 4, 5, 6, 10, 20, 30, 40, 50, 60, 2, 6);
                byte[] first = Encoding.ASCII.GetBytes("<RACData><MsgType>1</MsgType>" + position + "</RACData>");
                Connect(core.AbortRobotProgram);
                robot.Client.Send(first);
            }
            else
            {
                Connect();
                core.AbortRobotProgram();
            }
            // Either way the abort goes out as type 6. The robot then closes, and KukaCore must
            // report itself as disconnected.
            Assert.Equal("6", Values(Read(), "MsgType"));
            robot.Close();
            Assert.True(SpinWait.SpinUntil(() => !core.IsConnected(ref state), 5000));

            // A second abort is made with no robot, and then a new robot connects. Within 0.5 s
            // nothing is sent to it, the connection status event has not fired during the whole
            // test, and no message box opened.
            core.AbortRobotProgram();
            Connect();
            Assert.False(robot.Client.Poll(500000, SelectMode.SelectRead));
            Assert.Null(status);
            Assert.Empty(Application.OpenForms);
        }

        [Theory]
        [InlineData(false, false)]
        [InlineData(true, false)]
        [InlineData(true, true)]
        public void RobotClosingTheConnectionIsReported(bool reset, bool commandPending)
        {
            string status = null;
            string state = "";
            core.ConnectionStatusCallback += connected => status = Join(connected);
            Connect();

            TcpClient closing = robot;
            // LingerOption(true, 0) makes Close reset the connection, while false gives an orderly
            // close, so both ways a robot can drop are covered.
            closing.Client.LingerState = new LingerOption(reset, 0);
            if (commandPending)
            {
                // The program answers the robot's message with a call as the robot drops the connection
                core.InverseKinematicsCallback += (a1, a2, a3, a4, a5, a6) =>
                {
                    closing.Client.Close();
                    Thread.Sleep(300);
                    core.HitRobotEStop();
                };
                Send(14, Fields(Joints, 1, 2, 3, 4, 5, 6));
            }
            else
            {
                closing.Client.Close();
            }
            // Cleared so that Dispose neither aborts nor reads from the closed socket.
            robot = null;

            // The status event reports False once KukaCore sees the drop.
            Assert.Equal("False", WaitFor(() => status));
            // Waits for the message box's handle to be created, because Dispose's Invoke on a form
            // without one would throw.
            Assert.True(SpinWait.SpinUntil(() => Application.OpenForms.Cast<Form>().Any(box => box.IsHandleCreated), 5000));
            Assert.False(core.IsConnected(ref state));
        }

        [Fact]
        public void RobotMessageThatDoesNotParseOrLacksAFieldIsDropped()
        {
            string joints = null;
            core.InverseKinematicsCallback += (a1, a2, a3, a4, a5, a6) => joints = Join(a1, a2, a3, a4, a5, a6);
            Connect();

            // Ends in </RACData>, so it is taken as one message, but its XML does not parse. The
            // next message lacks A4 to A6, and the sleeps let each message be handled before the
            // next arrives.
            Send(14, "<A1>1</RACData>");
            Thread.Sleep(300);
            Send(14, Fields("A1 A2 A3", 1, 2, 3));
            Thread.Sleep(300);
            Send(14, Fields(Joints, 1, 2, 3, 4, 5, 6));

            // The complete third message still fires the event, which shows that KukaCore kept
            // listening after dropping the two bad ones.
            Assert.Equal("1 2 3 4 5 6", WaitFor(() => joints));
        }
    }
}
