// Stand-in for Microsoft.Phone.BackgroundAudio.BackgroundAudioPlayer: a player without sound whose position
// follows the clock, driving the app's audio agent (named in WMAppManifest.xml) as the phone does.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.Loader;
using System.Threading;

namespace Microsoft.Phone.BackgroundAudio
{
    public sealed class BackgroundAudioPlayer
    {
        /// <summary>Speed of the position while fast-forwarding or rewinding.</summary>
        private const double SeekRate = 4;

        private readonly object gate = new object();
        private readonly BlockingCollection<Action> agentQueue = new BlockingCollection<Action>();
        private readonly BlockingCollection<Action> appQueue = new BlockingCollection<Action>();
        private readonly Thread agentThread;
        private readonly Timer endTimer;
        private AgentProcess agentProcess;
        private AudioTrack track;
        private PlayState state = PlayState.Unknown;
        // Position = basePosition + rate * time since the mark; rate is 1 playing, 0 stopped or paused.
        private TimeSpan basePosition;
        private long markTimestamp;
        private double rate;

        private BackgroundAudioPlayer()
        {
            agentThread = Worker(agentQueue, "AudioAgent");
            Worker(appQueue, "AudioPlayerEvents");
            endTimer = new Timer(_ => CheckEnd());
            Volume = 0.85;
        }

        public static BackgroundAudioPlayer Instance { get; } = new BackgroundAudioPlayer();

        /// <summary>Raised for the app after the agent has handled each state change.</summary>
        public event EventHandler PlayStateChanged;

        public double Volume { get; set; }

        public Exception Error { get; private set; }

        public PlayState PlayerState
        {
            get { lock (gate) return state; }
        }

        public bool CanSeek
        {
            get { lock (gate) return track != null && track.Duration > TimeSpan.Zero && state != PlayState.Error; }
        }

        /// <summary>
        /// Setting a track (from the app or the agent) stops the current one, reads the new one's duration
        /// from its media and makes it TrackReady; null unloads.
        /// </summary>
        public AudioTrack Track
        {
            get { lock (gate) return track; }
            set
            {
                lock (gate)
                {
                    var old = track;
                    track = value;
                    Error = null;
                    Halt(TimeSpan.Zero);
                    ChangeState(PlayState.Stopped, old);
                    if (value == null)
                        return;
                }
                TimeSpan duration;
                try
                {
                    duration = Mp3Duration.Of(value.Source);
                }
                catch (Exception e)
                {
                    lock (gate)
                    {
                        if (track != value)
                            return;
                        Error = e;
                        state = PlayState.Error;
                        Notify(agent => agent.OnError(this, value, e, true));
                    }
                    return;
                }
                lock (gate)
                {
                    if (track != value)
                        return;
                    value.Duration = duration;
                    ChangeState(PlayState.TrackReady, value);
                }
            }
        }

        public TimeSpan Position
        {
            get
            {
                lock (gate)
                {
                    if (track == null)
                        return TimeSpan.Zero;
                    var position = basePosition + TimeSpan.FromTicks((long)(rate * Stopwatch.GetElapsedTime(markTimestamp).Ticks));
                    return position < TimeSpan.Zero ? TimeSpan.Zero : position > track.Duration ? track.Duration : position;
                }
            }
            set
            {
                if (FromApp(UserAction.Seek, value))
                    return;
                lock (gate)
                {
                    if (track == null || track.Duration <= TimeSpan.Zero)
                        return;
                    basePosition = value < TimeSpan.Zero ? TimeSpan.Zero : value > track.Duration ? track.Duration : value;
                    markTimestamp = Stopwatch.GetTimestamp();
                    ScheduleEnd();
                }
            }
        }

        public void Play()
        {
            if (!FromApp(UserAction.Play, null))
                Move(1, PlayState.Playing);
        }

        public void Pause()
        {
            if (FromApp(UserAction.Pause, null))
                return;
            lock (gate)
            {
                if (state == PlayState.Playing || state == PlayState.FastForwarding || state == PlayState.Rewinding)
                    Move(0, PlayState.Paused);
            }
        }

        public void Stop()
        {
            if (FromApp(UserAction.Stop, null))
                return;
            lock (gate)
            {
                if (track != null && state != PlayState.Stopped)
                {
                    Halt(TimeSpan.Zero);
                    ChangeState(PlayState.Stopped, track);
                }
            }
        }

        public void FastForward()
        {
            if (!FromApp(UserAction.FastForward, null))
                Move(SeekRate, PlayState.FastForwarding);
        }

        public void Rewind()
        {
            if (!FromApp(UserAction.Rewind, null))
                Move(-SeekRate, PlayState.Rewinding);
        }

        /// <summary>The player holds one track; choosing the next or previous one is the agent's part.</summary>
        public void SkipNext()
        {
            FromApp(UserAction.SkipNext, null);
        }

        public void SkipPrevious()
        {
            FromApp(UserAction.SkipPrevious, null);
        }

        /// <summary>Unloads the track and shuts the player down; the agent's process ends after its Shutdown call.</summary>
        public void Close()
        {
            lock (gate)
            {
                var old = track;
                track = null;
                Halt(TimeSpan.Zero);
                ChangeState(PlayState.Shutdown, old);
                agentQueue.Add(() => agentProcess = null);
            }
        }

        /// <summary>A call from the app becomes the agent's OnUserAction; a call from the agent's callback acts.</summary>
        private bool FromApp(UserAction action, object param)
        {
            if (Thread.CurrentThread == agentThread)
                return false;
            var current = Track;
            agentQueue.Add(() => CallAgent(agent => agent.OnUserAction(this, current, action, param)));
            return true;
        }

        private void Move(double newRate, PlayState newState)
        {
            lock (gate)
            {
                if (track == null || track.Duration <= TimeSpan.Zero || state == newState)
                    return;
                basePosition = Position;
                markTimestamp = Stopwatch.GetTimestamp();
                rate = newRate;
                ScheduleEnd();
                ChangeState(newState, track);
            }
        }

        private void Halt(TimeSpan position)
        {
            basePosition = position;
            markTimestamp = Stopwatch.GetTimestamp();
            rate = 0;
            ScheduleEnd();
        }

        private void ScheduleEnd()
        {
            if (rate > 0)
            {
                var left = (track.Duration - Position).TotalMilliseconds / rate;
                endTimer.Change((long)Math.Max(0, left), Timeout.Infinite);
            }
            else
            {
                endTimer.Change(Timeout.Infinite, Timeout.Infinite);
            }
        }

        /// <summary>At the end of its duration the track ends and is unloaded; the agent may set the next one.</summary>
        private void CheckEnd()
        {
            lock (gate)
            {
                if (track == null || rate <= 0)
                    return;
                if (Position < track.Duration)
                {
                    ScheduleEnd();
                    return;
                }
                var ended = track;
                track = null;
                Halt(TimeSpan.Zero);
                ChangeState(PlayState.TrackEnded, ended);
            }
        }

        private void ChangeState(PlayState newState, AudioTrack current)
        {
            state = newState;
            Notify(agent => agent.OnPlayStateChanged(this, current, newState));
        }

        /// <summary>Queues the agent's callback; the app's event follows once the agent has completed.</summary>
        private void Notify(Action<AudioPlayerAgent> call)
        {
            agentQueue.Add(() =>
            {
                try
                {
                    CallAgent(call);
                }
                finally
                {
                    appQueue.Add(() => PlayStateChanged?.Invoke(this, EventArgs.Empty));
                }
            });
        }

        /// <summary>Runs one callback on a new agent instance and waits for its NotifyComplete or Abort.</summary>
        private void CallAgent(Action<AudioPlayerAgent> call)
        {
            if (agentProcess == null)
                agentProcess = new AgentProcess();
            var agent = (AudioPlayerAgent)Activator.CreateInstance(agentProcess.AgentType);
            call(agent);
            agent.Completed.Wait();
        }

        private static Thread Worker(BlockingCollection<Action> queue, string name)
        {
            var thread = new Thread(() =>
            {
                foreach (var action in queue.GetConsumingEnumerable())
                {
                    try
                    {
                        action();
                    }
                    catch (Exception e)
                    {
                        Console.Error.WriteLine(name + ": " + e);
                    }
                }
            }) { IsBackground = true, Name = name };
            thread.Start();
            return thread;
        }

        /// <summary>
        /// The agent runs apart from the app as in its own process: its assembly and the project's
        /// assemblies it uses are loaded afresh, with their own static state, until the player shuts down.
        /// The platform (this assembly) and the runtime are shared.
        /// </summary>
        private sealed class AgentProcess : AssemblyLoadContext
        {
            public AgentProcess()
                : base("AudioPlayerAgent", true)
            {
                var type = PhoneSdk.AppManifests.AgentType("AudioPlayerAgent");
                AgentType = LoadFromAssemblyName(type.Assembly.GetName()).GetType(type.FullName, true);
            }

            public Type AgentType { get; private set; }

            protected override Assembly Load(AssemblyName name)
            {
                string path = Path.Combine(AppContext.BaseDirectory, name.Name + ".dll");
                if (name.Name == typeof(BackgroundAudioPlayer).Assembly.GetName().Name || !File.Exists(path))
                    return null;
                return LoadFromAssemblyPath(path);
            }
        }
    }
}
