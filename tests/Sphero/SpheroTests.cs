/*
 * Runs the Sphero classes against SpheroBall, a test ball served on a local port, which the
 * Bluetooth wrapper finds through the BTWIN32_DEVICES variable that Paired sets. Each test uses
 * its own device name, and the ball records what reaches it: commands, LED colour, speed, heading
 * and whether it streams. Tests check the connect and disconnect commands, how streamed frames
 * become brightness, CCT and shake values, replies to direct commands, and that a late reply to a
 * message already marked handled is passed over.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SpheroRAW;
using SpheroRAW.Stubs;
using Xunit;

namespace SyreTra.Tests.Sphero
{
    // One class: the Bluetooth wrapper holds one link at a time, so these tests run one after another.
    public class SpheroTests
    {
        /// <summary>
        /// The resting frame: the ball streams it first, and it yields brightness 0, CCT 0 and no
        /// shake.
        /// </summary>
        static readonly short[] Level = { 0, 0, 0, 0, 0, 4096 };

        // "Pairs" the ball: the wrapper finds the name's endpoint in BTWIN32_DEVICES.
        sealed class Paired : IDisposable
        {
            public Paired(string name, SpheroBall ball)
            {
                // One device is listed at a time; Dispose clears the variable so the next test can
                // set its own.
                Environment.SetEnvironmentVariable("BTWIN32_DEVICES", name + "=127.0.0.1:" + ball.Port);
            }
            public void Dispose() { Environment.SetEnvironmentVariable("BTWIN32_DEVICES", null); }
        }

        [Fact]
        public void ConnectSendsTheSetupAndDisconnectStopsStreamingAndSleeps()
        {
            using (var ball = new SpheroBall(Level))
            using (new Paired("Sphero-T01", ball))
            {
                var ctrl = new SpheroControl("Sphero-T01");
                Assert.True(ctrl.Connect());
                // Disconnect is tried only once the ball streams.
                Assert.True(Poll.Until(() => ball.Streaming, 15000));
                Assert.True(ctrl.Disconnect());
                Assert.False(ctrl.isConnected);
                // Commands reach the ball asynchronously, so the count is polled before the exact
                // list is compared as hyphenated hex.
                Assert.True(Poll.Until(() => ball.Commands.Count >= 10, 15000));

                // the first connect also sets auto-reconnect (3 s) and reads the option flags
                Assert.Equal(new[] {
                    "00-12-01-03", "02-36", "00-01", "02-02-00", "02-20-00-00-00-00", "00-21-01", "02-21-64",
                    "02-11-00-C8-00-01-00-07-E0-00-00",
                    "02-11-00-02-00-02-00-00-00-00-01", "00-22-00-00-00-00-00" },
                    ball.Commands.Select(c => BitConverter.ToString(c)));

                // the link comes up again on the same ball, and goes down again
                for (int i = 0; i < 3; i++)
                {
                    Assert.True(ctrl.Connect());
                    Assert.True(ctrl.isConnected);
                    Assert.True(ctrl.Disconnect());
                    Assert.False(ctrl.isConnected);
                }
                // After four connects, the first command has still been sent only once.
                Assert.Single(ball.Commands, c => BitConverter.ToString(c) == "00-12-01-03");
            }
        }

        [Fact]
        public void StreamingFramesBecomeBrightnessAndCctChangesAndShake()
        {
            // The frames follow the resting one in order, so the five results pair with them: roll
            // +40 gives brightness 10, pitch +37 gives CCT -70, roll -100 gives brightness -255,
            // and the last only a shake.
            using (var ball = new SpheroBall(Level,
                new short[] { 0, 40, 0, 0, 0, 4096 },        // roll +40
                new short[] { 37, 0, 0, 0, 0, 4096 },        // pitch +37
                new short[] { 0, -100, 0, 0, 0, 4096 },      // roll -100
                new short[] { 0, 0, 0, 4000, 4000, 4000 }))  // shake
            using (new Paired("Sphero-T02", ball))
            using (var ctrl = new SpheroControl("Sphero-T02"))
            {
                var seen = new List<string>();
                ctrl.OnNewStreamingData += d =>
                {
                    // The event is raised off the test thread, hence the lock.
                    lock (seen) seen.Add(d.ToDeltaBrigthness() + "/" + d.toDeltaCCT() + "/" + d.isShaked);
                };
                Assert.True(ctrl.Connect());
                Assert.True(Poll.Until(() => { lock (seen) return seen.Count >= 5; }, 15000));

                lock (seen)
                    Assert.Equal(new[] { "0/0/False", "10/0/False", "0/-70/False", "-255/0/False", "0/0/True" },
                        seen.Take(5));
            }
        }

        [Fact]
        public void DirectCommandsAreAnsweredWithOkAndData()
        {
            using (var ball = new SpheroBall(Level))
            using (new Paired("Sphero-T03", ball))
            using (var device = new SpheroDevice2("Sphero-T03"))
            {
                var answers = new Dictionary<byte, SpheroMessage>();
                device.OnNewSpheroMessage += m => { lock (answers) answers[m.sequenceId] = m; };
                device.connect(false);

                // Commands return their sequence ids, counting 1, 2, 3 from connect; answers are
                // keyed by the same id.
                Assert.Equal(1, device.setRGBLedOutput(255, 64, 0, true));
                Assert.Equal(2, device.roll(128, 90, 1));
                Assert.Equal(3, device.getVersioning());
                Assert.True(Poll.Until(() => { lock (answers) return answers.Count == 3; }, 15000));
                device.disconnect();

                Assert.All(answers.Values, m => Assert.Equal(ResponseCode.OK, m.responseCode));
                Assert.Equal(SpheroBall.Version, answers[3].data);
                Assert.Equal(new byte[] { 255, 64, 0 }, new[] { ball.Red, ball.Green, ball.Blue });
                Assert.Equal(128, ball.Speed);
                Assert.Equal(90, ball.Heading);
            }
        }

        [Fact]
        public void AReplyToACommandGivenUpIsPassedOver()
        {
            using (var ball = new SpheroBall(Level))
            using (new Paired("Sphero-T04", ball))
            using (var device = new SpheroDevice("Sphero-T04"))
            {
                device.connect(false);
                // Each poll calls receive to pull in pending replies before looking the message up
                // by its sequence id.
                Func<byte, bool> answered = seq => { device.receive(); return device.messages[seq].isAnswered; };
                // 253 pings, each answered and marked handled before the next.
                for (int i = 1; i < 254; i++)
                {
                    byte seq = device.ping();
                    Assert.True(Poll.Until(() => answered(seq), 5000));
                    device.messages[seq].isHandled = true;
                }
                // ping 254 is given up before its reply is read, then the version is asked
                device.messages[device.ping()].isHandled = true;
                byte version = device.getVersioning();
                Assert.True(Poll.Until(() => answered(version), 5000));
                // The version answer carries Version's bytes, not the late ping reply.
                Assert.Equal(SpheroBall.Version, device.messages[version].data);
                device.disconnect();
            }
        }
    }
}
