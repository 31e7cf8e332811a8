using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Godot;
using I76.Formats.Audio;
using I76.Formats.Video;
using I76.Formats.Vfs;
using I76.Game.Assets;
using I76.Game.World;

namespace I76.Game.Ui;

/// <summary>
/// Plays a Smacker movie full screen, running while the tree is paused behind it. The frames
/// are decoded on a thread ahead of the clock; the sound is either a replacement track, which
/// the clock follows, or the movie's own, fed through a generator stream.
/// </summary>
public partial class MoviePlayer : CanvasLayer
{
    /// <summary>The <c>.smk</c> file to play.</summary>
    public required string Path { get; init; }
    /// <summary>Shows the frames as they are: nearest filtering and no debanding.</summary>
    public bool Faithful { get; init; }
    /// <summary>Whether a key, button or pad press skips it.</summary>
    public bool Skippable { get; init; }
    public bool Nitro { get; init; }
    /// <summary>Buffers more: more frames decoded ahead and a longer sound buffer.</summary>
    public bool OverLoad { get; init; }
    /// <summary>
    /// Gates the end of the movie on the scene underneath being ready: while it returns true,
    /// a skip or the movie's end holds the last frame.
    /// </summary>
    public Func<bool>Waiting { get;init; }
    /// <summary>The standby banner faded in over the held last frame while the scene is not ready.</summary>
    public StandByTag WaitingTag { get;init; }
    bool IsWaiting=>Waiting?.Invoke()??false;
    public event Action Finished;
    /// <summary>The movie is over or skipped: its last frame held, or on its way out.</summary>
    public bool Finishing=>_done||_held;
    StandByTag _tag;
    bool _held;
    int _endAfter=-1;
    Smacker _movie;
    Thread _thread;
    volatile bool _stop,_decoded;
    readonly ConcurrentQueue<(int,byte[],byte[])>_frames=new();
    readonly ConcurrentQueue<Vector2[]>_sound=new();
    TextureRect _view;
    ImageTexture _tex,_palTex,_blkTex;
    bool _deband;
    int _hold=-1,_skipAfter=-1;
    int Ahead=>OverLoad?60:20;
    readonly List<(string Input,int Frame)>_inputs=new();
    int _drawn;
    SubViewport _pass;
    ColorRect _debandRect;
    AudioStreamGeneratorPlayback _out;
    Vector2[]_pending;int _pendingAt;
    I76.Formats.Video.MovieClock _clock;
    bool _started,_done;
    AudioStreamPlayer _hifi;
    (string Track,double Seconds,double Own)_hifiInfo;
    long _hifiStart;
    bool _hifiTold;
    volatile int _produced;
    readonly MovieWatch _watch=new();
    readonly MovieSkipGate _gate=new();
    bool _skipWanted;
    /// <summary>
    /// The inputs already pressed as the movie comes up, named the way this player names a
    /// skip, so that a press carried over from before does not skip it.
    /// </summary>
    static IEnumerable<string>HeldSkipInputs()
    {
        var held=new[]{Key.Space,Key.Enter,Key.KpEnter,Key.Escape};
        foreach(var key in held)
            if(Input.IsKeyPressed(key))yield return $"key:{key}";
        var mouse=new[]{MouseButton.Left,MouseButton.Right,MouseButton.Middle};
        foreach(var button in mouse)
            if(Input.IsMouseButtonPressed(button))yield return $"mouse:{button}";
        // Back is included here though _Input does not skip on it, so a held Back is still
        // recorded.
        var pad=new[]
        {
            JoyButton.A,JoyButton.B,JoyButton.Back,JoyButton.Start
        };
        foreach(var dev in Input.GetConnectedJoypads())
            foreach(var button in pad)
                if(Input.IsJoyButtonPressed(dev,button))
                    yield return $"pad{dev}:{button}";
    }
    public override void _Ready()
    {
        // A skippable movie sits on a higher layer than one that cannot be skipped.
        Layer=Skippable?100:30;
        ProcessMode=ProcessModeEnum.Always;//running while the tree is paused
        // The snapshot has to be taken before any _Input arrives. Otherwise a key still held from
        // the menu would skip the movie at once.
        _gate.HeldAtStart(HeldSkipInputs());
        try
        {
            _movie=Smacker.Open(Path);
        }
        catch(Exception e)
        {
            GD.PrintErr($"movie {Path}: {e.Message}");//a movie that does not open just ends
            // The finish is deferred because Finished and QueueFree should not run from inside
            // _Ready.
            CallDeferred(nameof(Finish));
            return;
        }
        _clock=new(_movie.FrameDuration);
        AddChild(new ColorRect{Color=Colors.Black,AnchorRight=1,AnchorBottom=1,MouseFilter=Control.MouseFilterEnum.Ignore});
        _deband=!Faithful&&System.Environment.GetEnvironmentVariable("I76_MOVIE_DEBAND")=="1";
        _view=new()
        {
            AnchorRight=1,AnchorBottom=1,
            ExpandMode=TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode=TextureRect.StretchModeEnum.KeepAspectCentered,
            MouseFilter=Control.MouseFilterEnum.Ignore,
            TextureFilter=Faithful?CanvasItem.TextureFilterEnum.Nearest:CanvasItem.TextureFilterEnum.Linear,
        };
        AddChild(_view);
        //the dither is smoothed at the size the frame was drawn at, then magnified
        if(_deband)
        {
            _pass=new()
            {
                Size=new(_movie.Width,_movie.Height),
                UseHdr2D=true,Disable3D=true,TransparentBg=false,
                RenderTargetUpdateMode=SubViewport.UpdateMode.Always,
                GuiDisableInput=true,
            };
            _debandRect=new ColorRect
                {Size=new(_movie.Width,_movie.Height),MouseFilter=Control.MouseFilterEnum.Ignore,
                    Material=new ShaderMaterial{Shader=GD.Load<Shader>("res://Shaders/movie_deband.gdshader")}};
            _pass.AddChild(_debandRect);
            AddChild(_pass);
            _view.Texture=_pass.GetTexture();
            _view.Material=new ShaderMaterial{Shader=GD.Load<Shader>("res://Shaders/movie_deband_view.gdshader")};
        }
        // _hold is always -1 by this point, so the replacement track is looked up whenever the
        // movie has audio.
        if(_movie.HasAudio(0)&&_hold<0)
        {
            //a replacement track, where there is one, plays in place of the movie's own
            var seconds=(double)_movie.AudioSamples(0)/_movie.SampleRate(0);
            if(HiFiAudio.LoadMovie(System.IO.Path.GetFileName(Path),Nitro,seconds)is var (hifi,info,track))
            {
                _hifi=new AudioStreamPlayer{Stream=hifi,Name="HiFiSound"};
                AddChild(_hifi);
                _hifiInfo=(track,info.Seconds,seconds);
                GD.Print($"movie {System.IO.Path.GetFileName(Path)}: HiFi Audio {track} ({info.Channels} ch, {info.Rate} Hz, {info.Samples} samples, {info.Seconds:0.000} s) "+
                    $"in place of its own track ({_movie.SampleRate(0)} Hz, {(_movie.Is16Bit(0)?16:8)}-bit {(_movie.Stereo(0)?"stereo":"mono")}, {_movie.AudioSamples(0)} samples, {seconds:0.000} s; "+
                    $"the picture {_movie.FrameCount} frames, {_movie.FrameCount*_movie.FrameDuration:0.000} s)");
            }
        }
        //otherwise the movie's own sound, fed through a generator as it is decoded
        if(_movie.HasAudio(0)&&_hifi==null)
        {
            var generator=new AudioStreamGenerator{MixRate=_movie.SampleRate(0),BufferLength=OverLoad?4.5f:0.5f};
            var stream=new AudioStreamPlayer{Stream=generator,Name="Sound"};
            AddChild(stream);
            // Play starts on an empty buffer. PushSound only gets samples once decoding has begun,
            // which keeps the sound from running ahead of the picture.
            stream.Play();//nothing comes out until the picture has its first frame
            _out=(AudioStreamGeneratorPlayback)stream.GetStreamPlayback();
        }
        var tag=WaitingTag;
        if(tag!=null)
        {
            tag.Picture=new(_movie.Width,_movie.Height);
            AddChild(_tag=tag);
        }
        _thread=new(Decode){IsBackground=true,Name="smacker"};
        _thread.Start();
    }
    /// <summary>
    /// Decodes on its own thread, up to <see cref="Ahead"/> frames in front of what is shown,
    /// with the movie's own sound when no replacement track plays.
    /// </summary>
    void Decode()
    {
        var movie=_movie;
        // With a replacement track present, track is -1. NextFrame is then passed no callback, and
        // the movie's own sound is never decoded.
        int track=movie.HasAudio(0)&&_hifi==null?0:-1;
        bool wide=track>=0&&movie.Is16Bit(0),stereo=track>=0&&movie.Stereo(0);
        try
        {
            while(!_stop)
            {
                // Only the queue length bounds the decoder. Without this wait it would decode the
                // whole movie into memory, since nothing else slows it down.
                if(_frames.Count>=Ahead){Thread.Sleep(5);continue;}//far ahead is out of memory, not out of time
                int f=movie.Position;
                if(!movie.NextFrame(track>=0?(int t,byte[] pcm)=>{if(t==track)_sound.Enqueue(Samples(pcm,wide,stereo));}:null,true))break;
                var pixels=movie.Pixels;
                var pal=movie.Palette;
                if(_deband)
                {
                    //the raw palette indices are queued, the palette as RGBA after them, and the
                    //block map is packed after that
                    var data=new byte[1024+_movie.BlockTypes.Length];
                    for(int i=0;i<256;i++)
                    {
                        data[i*4]=pal[i*3];data[i*4+1]=pal[i*3+1];data[i*4+2]=pal[i*3+2];data[i*4+3]=255;
                    }
                    _movie.BlockTypes.CopyTo(data,1024);
                    //the decoder hands back the same buffers each frame, so what is queued is copied
                    _frames.Enqueue((f,(byte[])pixels.Clone(),data));_produced++;
                    continue;
                }
                var d=new byte[movie.Width*movie.Height*4];
                for(int i=0,o=0;i<pixels.Length;i++,o+=4)
                {
                    int p=pixels[i]*3;
                    d[o]=pal[p];d[o+1]=pal[p+1];d[o+2]=pal[p+2];d[o+3]=255;
                }
                _frames.Enqueue((f,d,null));_produced++;
            }
        }
        catch(Exception e){GD.PrintErr($"movie {Path}: {e.Message}");}
        _decoded=true;
    }
    /// <summary>A sound buffer, in the two channels the generator is fed with.</summary>
    static Vector2[]Samples(byte[]pcm,bool wide,bool stereo)
    {
        // 16-bit samples are signed little-endian and 8-bit samples are unsigned around 128. Both
        // are scaled into -1..1, so 8-bit 0 becomes -1.0 and 255 becomes about 0.99.
        float S(int i)=>wide?(short)(pcm[i]|pcm[i+1]<<8)/32768f:(pcm[i]-128)/128f;
        // n is whole sample frames. A trailing partial frame in an odd-length buffer is ignored.
        int bytes=wide?2:1,ch=stereo?2:1;int n=pcm.Length/(bytes*ch);
        var o=new Vector2[n];
        for(int i=0;i<n;i++)
        {
            float l=S(i*bytes*ch);
            // A mono source is copied into both channels because the generator is always fed
            // pairs.
            float r=stereo?S((i*ch+1)*bytes):l;
            o[i]=new(l,r);
        }
        return o;
    }
    public override void _Process(double delta)
    {
        // This check runs before the _held return, so a held movie still finishes on the first
        // frame the scene is ready.
        if(_skipWanted||_held)
        {
            //a skip asked for, or the last frame held, ends the movie once the scene is ready
            if(!IsWaiting){Finish();return;}
        }
        if(_held)return;
        if(_done||_movie==null)return;
        if(!_started)
        {
            if(_frames.IsEmpty)
            {
                var step=Watch(0);
                // With no first frame, giving up falls to RunOut. That still holds until the scene
                // is ready instead of ending straight away.
                if(step==MovieStep.NoFirstFrame){GiveUp("no first frame");RunOut();}
                return;
            }
            _started=true;
            // The replacement track starts only on the first shown frame, so its position and the
            // clock begin together.
            MissionBuilder.Trace($"movie: first frame of {System.IO.Path.GetFileName(Path)}");
            if(_hifi!=null){_hifi.Play();_hifiStart=Stopwatch.GetTimestamp();}
        }
        else _clock.Step(delta,Heard());
        if(_inputs.Count>0)SendInputs(++_drawn);
        if(_skipAfter>=0&&_skipAfter--==0)
        {
            GD.Print($"movie {System.IO.Path.GetFileName(Path)}: I76_MOVIE_SKIP skips it"+(IsWaiting?" (kept until the mission is ready)":""));
            if(Skip())return;
        }
        if(_endAfter>=0&&_endAfter--==0)
        {
            //as if the movie had run out on its own
            GD.Print($"movie {System.IO.Path.GetFileName(Path)}: I76_MOVIE_END runs it out");
            RunOut();
            return;
        }
        //with _hold set, the clock waits while the decoder has nothing queued
        if(_hold>=0&&_frames.IsEmpty&&!_decoded)_clock.Set(_clock.Seconds-delta);
        //and never goes past _hold frames in
        if(_hold>=0&&_clock.Seconds>=_hold*_movie.FrameDuration)_clock.Set(_hold*_movie.FrameDuration);
        PushSound();
        //only the newest frame the clock has reached is uploaded
        int target=_clock.Frame;
        (int Frame,byte[] Idx,byte[] Pal)?show=null;
        // Every frame the clock has passed is dropped and only the last one is kept. Behind by
        // three frames, it uploads one texture instead of three, and the picture catches up to the
        // clock.
        while(_frames.TryPeek(out var f)&&f.Item1<=target)
        {
            _frames.TryDequeue(out f);show=f;
        }
        if(show is var(n,pixels,data))
        {
            // The sync report is written on the last frame. It prints once, guarded by _hifiTold.
            if(n==_movie.FrameCount-1)TellSync();
            if(data!=null)
            {
                //the frame's indices, the palette and the block map go up as three textures;
                //the block map is a quarter of the frame on each axis
                var image=Image.CreateFromData(_movie.Width,_movie.Height,false,Image.Format.R8,pixels);
                var palette=Image.CreateFromData(256,1,false,Image.Format.Rgba8,data[..1024]);
                // The block map holds one byte for each 4x4 block, so its image is Width/4 by
                // Height/4.
                var blocks=Image.CreateFromData(_movie.Width/4,_movie.Height/4,false,Image.Format.R8,data[1024..]);
                if(_tex==null)
                {
                    // The textures are created and bound to the shader once. Later frames update
                    // them in place, which needs the same size and format each time.
                    _tex=ImageTexture.CreateFromImage(image);
                    _palTex=ImageTexture.CreateFromImage(palette);
                    _blkTex=ImageTexture.CreateFromImage(blocks);
                    var shader=(ShaderMaterial)_debandRect.Material;
                    if(System.Environment.GetEnvironmentVariable("I76_MOVIE_DEBLOCK")=="0")
                        shader.SetShaderParameter("deblock_strength",0f);
                    shader.SetShaderParameter("idx",_tex);
                    shader.SetShaderParameter("pal",_palTex);
                    shader.SetShaderParameter("blk",_blkTex);
                }
                else{_tex.Update(image);_palTex.Update(palette);_blkTex.Update(blocks);}
            }
            else
            {
                var image=Image.CreateFromData(_movie.Width,_movie.Height,false,Image.Format.Rgba8,pixels);
                if(_tex==null){_tex=ImageTexture.CreateFromImage(image);_view.Texture=_tex;}
                else _tex.Update(image);
            }
        }
        switch(Watch(target))
        {
            case MovieStep.Over:RunOut();break;
            case MovieStep.Stalled:GiveUp("the decoder stopped making frames");RunOut();break;
        }
    }
    /// <summary>
    /// The position the clock works from while a track is playing: the position within the
    /// stream, corrected for the sound the driver has queued and the device has not played yet.
    /// </summary>
    double?Heard()=>_hifi is{Playing:true}h?h.GetPlaybackPosition()+AudioServer.GetTimeSinceLastMix()-AudioServer.GetOutputLatency():null;
    /// <summary>Said once, the frame the movie's last one comes up: how the track and the picture meet.</summary>
    void TellSync()
    {
        if(_hifi==null||_hifiTold)return;
        _hifiTold=true;
        var due=(_movie.FrameCount-1)*_movie.FrameDuration;
        var last=_movie.FrameCount*_movie.FrameDuration;
        var wall=Stopwatch.GetElapsedTime(_hifiStart).TotalSeconds;
        var at=Heard() is double h?$"{h:0.000} s ({Signed((h-due)*1000.0,"0.0")} ms)":"over";
        GD.Print($"movie {System.IO.Path.GetFileName(Path)}: HiFi Audio sync: last frame {_movie.FrameCount-1} (due {due:0.000} s) up at clock {_clock.Seconds:0.000} s, "+
            $"the track heard at {at}, wall {wall:0.000} s; the track ends at {_hifiInfo.Seconds:0.000} s, the picture at {last:0.000} s "+
            $"({Signed((_hifiInfo.Seconds-last)*1000.0,"0.0")} ms, {Signed((_hifiInfo.Seconds-last)/_movie.FrameDuration,"0.00")} frames), its own track at {_hifiInfo.Own:0.000} s");
    }
    /// <summary><c>+3.2</c>, not the default's <c>3.2</c>, which reads as one side.</summary>
    static string Signed(double v,string format)=>(v<0?"-":"+")+Math.Abs(v).ToString(format,System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// Which way playing on stands, asked after the frame is drawn: <see cref="MovieWatch"/>
    /// takes the decode's and the clock's state.
    /// </summary>
    MovieStep Watch(int want)=>_watch.Step(
        (double)Stopwatch.GetTimestamp()/Stopwatch.Frequency,_produced,_decoded,!_frames.IsEmpty,_started,want,_movie.FrameCount);
    /// <summary>
    /// Feeds the play-back what it has room for. The samples are queued whole, as they come
    /// off the decode; the play-back is given no more than what is free, and the remainder
    /// waits, so no sample is dropped.
    /// </summary>
    void PushSound()
    {
        // With no generator the queue is still emptied, so it cannot grow without end.
        if(_out==null){_sound.Clear();return;}
        int free=_out.GetFramesAvailable();
        while(free>0)
        {
            if(_pending==null||_pendingAt>=_pending.Length)
            {
                if(!_sound.TryDequeue(out _pending)){return;}
                _pendingAt=0;
            }
            // Only what fits is pushed. The rest of _pending stays with its offset for the next
            // call, so no sample is lost when the buffer fills.
            int n=Math.Min(free,_pending.Length-_pendingAt);
            _out.PushBuffer(_pending.AsSpan(_pendingAt,n).ToArray());
            _pendingAt+=n;free-=n;
        }
    }
    public override void _Input(InputEvent e)
    {
        if(_done||!Skippable)return;
        string press=e switch
        {
            InputEventKey{Keycode:Key.Space or Key.Enter or Key.KpEnter or Key.Escape}k=>$"key:{k.Keycode}",
            InputEventMouseButton b when MovieSkipGate.SkipsWith((int)b.ButtonIndex)=>$"mouse:{b.ButtonIndex}",
            //a pad's A, B and Start too
            InputEventJoypadButton{ButtonIndex:JoyButton.A or JoyButton.B or JoyButton.Start}pad=>$"pad{pad.Device}:{pad.ButtonIndex}",
            _=>null,
        };
        if(press==null)return;
        // A release lets the gate forget an input that was held at start. The next press of that
        // input then counts as a skip.
        if(!e.IsPressed()){_gate.Release(press);return;}
        GetViewport().SetInputAsHandled();
        // Echoes are dropped only after SetInputAsHandled, so a held key's repeats are still
        // consumed and do not reach the scene below.
        if(e is InputEventKey{Echo:true})return;//a held key repeats while down
        if(!_gate.Press(press))
        {
            GD.Print($"movie {System.IO.Path.GetFileName(Path)}: {press} was down as it started, not a skip");
            return;
        }
        Skip();
    }
    /// <summary>
    /// Delivers the inputs for the frame just drawn: the press lands on the frame it was
    /// scripted for, and the release the frame after, since a press and its release in the
    /// same frame is no movement at all to whatever reads the state.
    /// </summary>
    void SendInputs(int frame)
    {
        foreach(var (input,at) in _inputs)
        {
            // Each scripted input acts on two frames: the press on its frame and the release on
            // the next.
            if(frame!=at&&frame!=at+1)continue;
            if(frame==at)GD.Print($"movie {System.IO.Path.GetFileName(Path)}: I76_MOVIE_INPUT sends {input}");
            var ev=input switch
            {
                //the wheel is sent on the press frame only
                "wheel"=>frame==at?(InputEvent)new InputEventMouseButton
                    {ButtonIndex=MouseButton.WheelDown,Pressed=true,Factor=1}:null,
                "click"=>new InputEventMouseButton
                    {ButtonIndex=MouseButton.Left,Pressed=frame==at,ButtonMask=frame==at?MouseButtonMask.Left:0},
                "key"=>new InputEventKey
                    {Keycode=Key.Enter,PhysicalKeycode=Key.Enter,Pressed=frame==at},
                _=>null,
            };
            if(ev!=null)Godot.Input.ParseInputEvent(ev);
        }
    }
    bool Skip()
    {
        if(!IsWaiting){Finish();return true;}
        if(!_skipWanted)GD.Print($"movie {System.IO.Path.GetFileName(Path)}: skip asked for, kept until the mission is ready");
        _skipWanted=true;
        _tag?.FadeIn();
        return false;
    }
    void RunOut()
    {
        if(!IsWaiting)
        {
            Finish();
            return;
        }
        if(_held)return;
        //what plays on before the scene is told ready: the last frame, held, with the audio
        //stopped, then Finished the frame the gate opens
        _held=true;
        // The decoder is told to stop while the last frame is held. The _held return in _Process
        // keeps the shown frame from changing.
        _stop=true;//the decoder stops
        _hifi?.Stop();
        _tag?.FadeIn();
        GD.Print($"movie {System.IO.Path.GetFileName(Path)}: over, its last frame held until the mission can start");
    }
    void GiveUp(string why)
    {
        GD.PrintErr($"movie {Path}: {why}, ending it");
    }
    /// <summary>Ends it at once, with no skip asked.</summary>
    public void End()=>Finish();
    void Finish()
    {
        // Skip, RunOut, End and the deferred call on a failed open can all arrive here. Only the
        // first one acts.
        if(_done)return;
        _done=true;
        if(_hifi!=null&&!_hifiTold&&_started)
            GD.Print($"movie {System.IO.Path.GetFileName(Path)}: HiFi Audio: ended at clock {_clock.Seconds:0.000} s (frame {_clock.Frame} of {_movie.FrameCount}), the track heard at "+
                $"{(Heard() is double h?$"{h:0.000} s":"its end")}");
        _stop=true;
        // The Smacker is disposed only if the decoder thread has left within a second. Disposing
        // it while Decode still reads it would pull state out from under the thread.
        if(_thread==null||_thread.Join(1000))
            _movie?.Dispose();//the decoder is done with it; still running, leave it to the collector
        QueueFree();
        // QueueFree comes first, so the layer goes even if the handler throws.
        try{Finished?.Invoke();}//whatever follows the movie is the caller's; its failure is not this one's
        catch(Exception e){GD.PrintErr($"movie {Path}: what follows it failed: {e}");}
    }
    public override void _ExitTree()
    {
        _stop=true;
        _thread?.Join(1000);
    }
    /// <summary>
    /// The movie of that name in the install's <c>smk</c> folder, whatever case the file has.
    /// </summary>
    public static string Find(GameInstall install,string name)
    {
        var dir=install.FindDir("smk");
        // Names are compared without case, so the lookup works on file systems where case matters.
        // It returns null if there is no smk folder or no match.
        return dir==null?null:System.Linq.Enumerable.FirstOrDefault(
            Directory.EnumerateFiles(dir),f=>System.IO.Path.GetFileName(f).Equals(name,StringComparison.OrdinalIgnoreCase));
    }
}
