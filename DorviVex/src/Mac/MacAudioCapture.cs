/*
 * Opens a Core Audio input queue on a chosen or default input and asks it for interleaved stereo
 * 32-bit float at the device's nominal rate. Each filled buffer goes to the Frames event on the
 * Core Audio thread. Native callbacks receive only an integer id, and the static live map turns it
 * back into the instance. Dispose removes that entry, so late callbacks become no-ops. Three
 * buffers circulate: the queue fills each one, it is delivered, then re-enqueued. On Linux the
 * same public surface wraps LinuxAudio, and static helpers enumerate inputs, find a virtual
 * loopback device and check microphone permission.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using DorviVex.Core;

namespace DorviVex.Mac;

/// <summary>
/// Capture audio Mac via les AudioQueues Core Audio (aucune bibliothèque externe), pour le
/// micro, l'entrée LTC et l'écoute en direct sur la version Mac.
/// </summary>
/// <remarks>
/// On demande le format du flux au convertisseur de la file : c'est lui qui rééchantillonne
/// le flux de l'interface.
/// </remarks>
public sealed class MacAudioCapture : IDisposable
{
  static readonly uint Devices_ = MacNative.FourCC("dev#"), DefaultInput = MacNative.FourCC("dIn "),
      Global = MacNative.FourCC("glob"), InputScope = MacNative.FourCC("inpt"), StreamConfig = MacNative.FourCC("slay"),
      ObjName = MacNative.FourCC("lnam"), Uid = MacNative.FourCC("uid "), NominalRate = MacNative.FourCC("nsrt"),
      LinearPcm = MacNative.FourCC("lpcm"), CurrentDevice = MacNative.FourCC("aqcd"), IsRunning = MacNative.FourCC("aqrn");
  const uint SystemObject = kAudioObjectSystemObject, FloatPacked = kAudioFormatFlagIsFloat | kAudioFormatFlagIsPacked;
  /// <summary>
  /// Maps the id passed as the native user pointer to its capture; because the callbacks look the
  /// instance up by id, a callback arriving after Dispose simply finds nothing.
  /// </summary>
  static readonly ConcurrentDictionary<int, MacAudioCapture> live = new();
  static int nextId;
  /// <summary>
  /// These delegates live in static fields for the whole process because the function pointers
  /// taken from them stay valid only while the delegates stay alive.
  /// </summary>
  static readonly InputProc inputProc = OnBuffer;
  static readonly PropertyProc runningProc = OnRunning;
  static readonly IntPtr inputPtr = OperatingSystem.IsMacOS() ? Marshal.GetFunctionPointerForDelegate(inputProc) : IntPtr.Zero;
  static readonly IntPtr runningPtr = OperatingSystem.IsMacOS() ? Marshal.GetFunctionPointerForDelegate(runningProc) : IntPtr.Zero;
  static readonly string[] VirtualDevices = ["BlackHole", "Loopback", "Soundflower", "VB-Cable"];
  readonly int id;
  readonly IntPtr[] buffers = new IntPtr[3];
  readonly IntPtr queue;
  /// <summary>
  /// Scratch array reused across callbacks and only ever grown; Frames subscribers must finish with
  /// it before returning, since the next buffer overwrites it.
  /// </summary>
  float[] samples = [];
  volatile bool stopping;

  /// <summary>Valeur magique de <see cref="Resolve"/> : ce que joue l'ordinateur lui-même.</summary>
  public const string LoopbackId = "loopback";
  /// <summary>Canaux entrelacés des échantillons publiés (stéréo).</summary>
  public const int Channels = 2;
  const uint kAudioObjectSystemObject = 1, kAudioFormatFlagIsFloat = 1 << 0, kAudioFormatFlagIsPacked = 1 << 3;

  /// <summary>Capture ouverte sur une entrée audio; null pour l'entrée par défaut du Mac.</summary>
  public MacAudioCapture(string deviceId)
  {
      // On Linux the capture is a thin wrapper: events from LinuxAudio are forwarded unless
      // Dispose has set stopping, and the AudioQueue fields stay unused.
      if (HostOs.IsLinux) { linux = new LinuxAudio(deviceId); Name = linux.Name; SampleRate = linux.SampleRate;
          linux.Frames += (s, n) => { if (!stopping) Frames?.Invoke(s, n); };
          linux.Stopped += m => { if (!stopping) Stopped?.Invoke(m); };
          return; }
      if (!OperatingSystem.IsMacOS())
          throw new PlatformNotSupportedException(Loc.T("la capture audio de la version Mac ne fonctionne que sur un Mac"));

      uint device = 0;
      // A null id means the system default input; otherwise the id is compared with each device's
      // UID, and 0 after the loop means no match.
      if (deviceId == null) device = DefaultInputDevice();
      else foreach (var dev in DeviceIds()) if (StringProperty(dev, Uid) == deviceId) { device = dev; break; }
      if (device == 0) throw new InvalidOperationException(deviceId == null ? Loc.T("aucune entrée audio sur ce Mac") : Loc.T("micro « {0} » introuvable", deviceId));
      Name = StringProperty(device, ObjName) ?? deviceId ?? "";
      double r = RateOf(device);
      // Rates outside 8000–384000 Hz, including the 0 that RateOf returns on failure, fall back to
      // 48000; a reported 44100.0 becomes 44100.
      SampleRate = r is >= 8000 and <= 384000 ? (int)Math.Round(r) : 48_000;

      // Each frame is two 32-bit floats, hence 8 bytes per frame and per packet; the queue's
      // converter delivers this format whatever the hardware's own layout is.
      var format = new StreamFormat
      {
        SampleRate = SampleRate, FormatId = LinearPcm, FormatFlags = FloatPacked,
        BytesPerPacket = 8, FramesPerPacket = 1, BytesPerFrame = 8, ChannelsPerFrame = 2, BitsPerChannel = 32,
      };
      id = Interlocked.Increment(ref nextId);
      // The instance is registered before the queue is created so that any callback, which carries
      // only this id, can find it; if creation fails the entry is removed again.
      live[id] = this;
      int err = AudioQueueNewInput(ref format, inputPtr, id, IntPtr.Zero, IntPtr.Zero, 0, out queue);
      if (err != 0) { live.TryRemove(id, out _); throw new InvalidOperationException(Loc.T("entrée audio « {0} » indisponible (erreur {1})", Name, err)); }
      // If any step below fails, the catch unregisters the id and disposes the queue before
      // rethrowing, so no half-built queue is left behind.
      try
      {
        if (deviceId != null)
        {
            // The queue's current-device property takes the UID as a CFString, released after the
            // call whether or not the property was accepted; without an id the queue stays on the
            // default input.
            var cf = MacNative.CfString(deviceId);
            try { Check(AudioQueueSetProperty(queue, CurrentDevice, ref cf, (uint)IntPtr.Size)); }
            finally { MacNative.CFRelease(cf); }
        }
        AudioQueueAddPropertyListener(queue, IsRunning, runningPtr, id);
        // SampleRate/50 frames is 20 ms: at 48000 Hz that is 960 frames, or 7680 bytes. Below
        // 12800 Hz the 256-frame floor applies, giving 2048 bytes.
        uint bytes = (uint)(Math.Max(256, SampleRate / 50) * 8); // ≥ 20 ms de stéréo f32
        for (int i = 0; i < buffers.Length; i++)
        {
            // All buffers are enqueued before Start, so the queue has somewhere to write as soon
            // as it runs.
            Check(AudioQueueAllocateBuffer(queue, bytes, out buffers[i]));
            Check(AudioQueueEnqueueBuffer(queue, buffers[i], 0, IntPtr.Zero));
        }
      }
      catch { live.TryRemove(id, out _); AudioQueueDispose(queue, true); throw; }
  }

  void Check(int r)
  { if (r != 0) throw new InvalidOperationException(Loc.T("entrée audio « {0} » indisponible (erreur {1})", Name, r)); }

  /// <summary>Premier périphérique audio virtuel connu (BlackHole, Loopback…) parmi les entrées.</summary>
  public static (string Uid, string Name)? VirtualLoopback() => Devices()
      .Where(d => VirtualDevices.Any(v => d.Name.Contains(v, StringComparison.OrdinalIgnoreCase)))
      .Select(d => (ValueTuple<string, string>?)d).FirstOrDefault();
  /// <summary>Id à capturer : la valeur magique (monitor Pulse / pont audio virtuel) ou le reste tel quel.</summary>
  public static string Resolve(string id)
  {
      // Any id other than the magic value passes through untouched, including null for the default
      // input.
      if (id != LoopbackId) return id;
      // On Linux the magic value maps to the monitor source of the default output.
      if (HostOs.IsLinux) return "@DEFAULT_MONITOR@";
      // On macOS the computer's own output is audible only through a virtual device the user
      // routes sound to, so the first one found among the inputs is used, or an explanatory error
      // is thrown. VirtualLoopback casts to a nullable tuple so that no match yields null instead
      // of an empty tuple.
      var v = VirtualLoopback();
      return v?.Uid ?? throw new InvalidOperationException(Loc.T(
          "Sur Mac, écouter ce que joue l'ordinateur demande un périphérique audio virtuel (BlackHole, gratuit) : installez-le, envoyez-y le son du Mac (configuration audio et MIDI → périphérique à sorties multiples), puis choisissez « BlackHole » comme source."));
  }
  /// <summary>Garde-fou macOS : accès micro refusé (authorizationStatus 1 ou 2) → message lisible, sinon null.</summary>
  public static string Permission()
  {
      if (!OperatingSystem.IsMacOS()) return null;
      try
      {
          // The media-type constant and the capture-device class are resolved at run time; if
          // either is missing, null lets the caller try opening the input anyway.
          var type = MacNative.Constant(AVFoundation, "AVMediaTypeAudio");
          var device = objc_getClass("AVCaptureDevice");
          if (type == IntPtr.Zero || device == IntPtr.Zero) return null;
          // The enum status comes back from objc_msgSend as a pointer-sized integer and is
          // compared directly with the status values.
          var status = objc_msgSend(device, sel_registerName("authorizationStatusForMediaType:"), type);
          return status is 1 or 2 ? Loc.T("accès au micro refusé : Réglages Système → Confidentialité et sécurité → Micro → autoriser DorviVex") : null;
      }
      catch (Exception) { return null; } // mieux vaut tenter l'ouverture que la refuser par méprise
  }

  public string Name { get; }
  public int SampleRate { get; }
  /// <summary>Échantillons entrelacés stéréo f32 au taux <see cref="SampleRate"/>, sur le fil Core Audio.</summary>
  public event Action<float[], int> Frames;
  /// <summary>Flux arrêté hors <see cref="Dispose"/> (une réinitialisation du Core Audio, par exemple).</summary>
  public event Action<string> Stopped;

  /// <summary>Identifiants Core Audio des périphériques.</summary>
  static List<uint> DeviceIds()
  {
      var ids = new List<uint>();
      var addr = new PropertyAddress { Selector = Devices_, Scope = Global, Element = 0 };
      // A failed query or an empty size returns an empty list instead of throwing.
      if (AudioObjectGetPropertyDataSize(SystemObject, ref addr, 0, IntPtr.Zero, out uint size) != 0 || size == 0) return ids;
      var p = Marshal.AllocHGlobal((int)size);
      try
      {
          if (AudioObjectGetPropertyData(SystemObject, ref addr, 0, IntPtr.Zero, ref size, p) != 0) return ids;
          // Each device id is a 32-bit AudioObjectID, so the byte count divided by 4 gives the
          // device count: 16 bytes means four devices.
          for (int i = 0; i < size / 4; i++) ids.Add((uint)Marshal.ReadInt32(p, i * 4));
      }
      finally { Marshal.FreeHGlobal(p); }
      return ids;
  }

  static string StringProperty(uint dev, uint selector)
  {
      var addr = new PropertyAddress { Selector = selector, Scope = Global, Element = 0 };
      uint size = (uint)IntPtr.Size;
      var p = Marshal.AllocHGlobal(IntPtr.Size);
      // The property holds a CFString reference, read from the pointer-sized slot and converted by
      // MacNative.Read; a failed query returns null, and callers then skip the device or use a
      // fallback name.
      try { return AudioObjectGetPropertyData(dev, ref addr, 0, IntPtr.Zero, ref size, p) == 0 ? MacNative.Read(Marshal.ReadIntPtr(p), true) : null; }
      finally { Marshal.FreeHGlobal(p); }
  }

  static int InputChannels(uint dev)
  {
      // The input-scope stream configuration is an AudioBufferList: a 32-bit buffer count, padded
      // to 8 bytes, followed by 16-byte AudioBuffer entries whose first field is the channel
      // count.
      var addr = new PropertyAddress { Selector = StreamConfig, Scope = InputScope, Element = 0 };
      // Fewer than 8 bytes cannot hold even the header, so the device counts as having no input.
      if (AudioObjectGetPropertyDataSize(dev, ref addr, 0, IntPtr.Zero, out uint size) != 0 || size < 8) return 0;
      var p = Marshal.AllocHGlobal((int)size);
      try
      {
          if (AudioObjectGetPropertyData(dev, ref addr, 0, IntPtr.Zero, ref size, p) != 0) return 0;
          int buffers = Marshal.ReadInt32(p), channels = 0;
          // Channels are summed over all buffers, and the size check stops reads past the returned
          // data. For example, two mono buffers give a size of 40, reads at offsets 8 and 24, and
          // a total of 2.
          for (int i = 0; i < buffers && 8 + i * 16 + 4 <= size; i++) channels += Marshal.ReadInt32(p, 8 + i * 16);
          return channels;
      }
      finally { Marshal.FreeHGlobal(p); }
  }

  static double RateOf(uint dev)
  {
      var addr = new PropertyAddress { Selector = NominalRate, Scope = Global, Element = 0 };
      uint size = 8;
      var p = Marshal.AllocHGlobal(8);
      // The nominal rate is a 64-bit float read as raw bits; a failed query returns 0.
      try { return AudioObjectGetPropertyData(dev, ref addr, 0, IntPtr.Zero, ref size, p) == 0 ? BitConverter.Int64BitsToDouble(Marshal.ReadInt64(p)) : 0; }
      finally { Marshal.FreeHGlobal(p); }
  }

  static uint DefaultInputDevice()
  {
      var addr = new PropertyAddress { Selector = DefaultInput, Scope = Global, Element = 0 };
      uint size = 4;
      var p = Marshal.AllocHGlobal(4);
      // Returns 0 when no default input exists, which the constructor reports as having no audio
      // input.
      try { return AudioObjectGetPropertyData(SystemObject, ref addr, 0, IntPtr.Zero, ref size, p) == 0 ? (uint)Marshal.ReadInt32(p) : 0; }
      finally { Marshal.FreeHGlobal(p); }
  }

  /// <summary>Entrées actives (UID durable pour la config, nom de l'affichage).</summary>
  public static List<(string Uid, string Name)> Devices()
  {
      // On Linux, enumeration is handed entirely to LinuxAudio.
      if (HostOs.IsLinux) return LinuxAudio.Devices();
      var list = new List<(string, string)>();
      if (!OperatingSystem.IsMacOS()) return list;
      try
      {
          foreach (uint dev in DeviceIds())
          {
              // Output-only devices report zero input channels and are skipped. Devices without a
              // UID are skipped too, since the UID is what config stores and what the constructor
              // matches.
              if (InputChannels(dev) <= 0) continue;
              string uid = StringProperty(dev, Uid);
              if (uid != null) list.Add((uid, StringProperty(dev, ObjName) ?? uid));
          }
      }
      catch (Exception e) { AppLog.Warn("audio", e.Message); } // une API refusée rend la carte son absente, pas le démarrage
      return list;
  }

  /// <summary>Sources entendables : ce que joue l'ordinateur (BlackHole sur macOS, monitor PipeWire sur Linux) puis les entrées.</summary>
  public static List<(string Uid, string Name)> SourceDevices()
      => new List<(string Uid, string Name)> { (LoopbackId, HostOs.IsLinux ? Loc.T("Ce que joue cet ordinateur") : Loc.T("Ce que joue ce Mac (nécessite BlackHole)")) }.Concat(Devices()).ToList();

  public void Start()
  {
      // On Linux Start is forwarded; on macOS the queue begins filling the buffers the constructor
      // enqueued.
      if (linux != null) { linux.Start(); return; }
      int r = AudioQueueStart(queue, IntPtr.Zero);
      if (r != 0) throw new InvalidOperationException(Loc.T("entrée audio « {0} » indisponible (erreur {1})", Name, r));
  }

  [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
  delegate void InputProc(IntPtr user, IntPtr queue, IntPtr buffer, IntPtr startTime, uint packets, IntPtr packetDescs);

  static void OnBuffer(IntPtr user, IntPtr q, IntPtr buffer, IntPtr startTime, uint packets, IntPtr descs)
  {
      try
      {
          // After Dispose the id is gone or stopping is set, and the buffer is dropped without
          // being re-enqueued.
          if (!live.TryGetValue((int)user, out var self) || self.stopping) return;
          var data = Marshal.ReadIntPtr(buffer, 8);      // AudioQueueBuffer.mAudioData
          // Example: a full 7680-byte buffer yields 1920 floats, which is 960 stereo frames; an
          // odd trailing float is left out of the frame count.
          int samples = Marshal.ReadInt32(buffer, 16) / 4; // mAudioDataByteSize → float32
          int frames = samples / 2;                        // canaux entrelacés L, R
          if (frames > 0)
          {
              if (self.samples.Length < samples) self.samples = new float[samples];
              Marshal.Copy(data, self.samples, 0, samples);
              // Subscribers run synchronously on the Core Audio thread, so a slow handler delays
              // the re-enqueueing of this buffer.
              self.Frames?.Invoke(self.samples, frames);
          }
          // Handing the buffer back keeps the three buffers rotating; once stopping is set, they
          // stay out of the queue.
          if (!self.stopping) AudioQueueEnqueueBuffer(q, buffer, 0, IntPtr.Zero); // blocs tournants
      }
      catch (Exception) { } // fil du Core Audio : jamais d'exception non gérée qui traverse
  }
  [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
  delegate void PropertyProc(IntPtr user, IntPtr queue, uint property);
  static void OnRunning(IntPtr user, IntPtr q, uint property)
  {
      try
      {
          if (!live.TryGetValue((int)user, out var self) || self.stopping) return;
          uint size = 4;
          // The listener fires on any change of the running state. Only a successful read that
          // reports 0 counts as a stop, and it is raised with an empty message; stops caused by
          // Dispose are filtered out by the stopping check above.
          if (AudioQueueGetProperty(q, IsRunning, out uint running, ref size) == 0 && running == 0)
              self.Stopped?.Invoke("");
      }
      catch (Exception) { }
  }

  readonly LinuxAudio linux;

  public void Dispose()
  {
      // Makes Dispose idempotent.
      if (stopping) return;
      stopping = true; // d'abord : un AudioQueueStop synchrone rappelle OnRunning
      // On the Linux path, setting stopping has already silenced the forwarded events.
      if (linux != null) { linux.Dispose(); return; }
      // Removing the id before stopping means a callback racing with teardown finds nothing.
      live.TryRemove(id, out _);
      // Stop and dispose both act immediately, and their errors are swallowed so that Dispose
      // never throws.
      try { AudioQueueStop(queue, true); } catch { }
      try { AudioQueueDispose(queue, true); } catch { }
  }

  /// <summary>
  /// Mirrors Core Audio's AudioObjectPropertyAddress: selector, scope and element, each 32 bits
  /// wide.
  /// </summary>
  struct PropertyAddress { public uint Selector, Scope, Element; }
  /// <summary>
  /// Mirrors AudioStreamBasicDescription field for field, including the trailing reserved word, so
  /// the sequential layout can be passed by reference.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)]
  struct StreamFormat
  {
      public double SampleRate;
      public uint FormatId, FormatFlags, BytesPerPacket, FramesPerPacket, BytesPerFrame, ChannelsPerFrame, BitsPerChannel, Reserved;
  }

  const string CoreAudio = "/System/Library/Frameworks/CoreAudio.framework/CoreAudio";
  const string AudioToolbox = "/System/Library/Frameworks/AudioToolbox.framework/AudioToolbox";
  [DllImport(CoreAudio)]
  static extern int AudioObjectGetPropertyDataSize(uint obj, ref PropertyAddress address, uint qualifierSize, IntPtr qualifier, out uint size);
  [DllImport(CoreAudio)]
  static extern int AudioObjectGetPropertyData(uint obj, ref PropertyAddress address, uint qualifierSize, IntPtr qualifier, ref uint size, IntPtr data);
  [DllImport(AudioToolbox)]
  static extern int AudioQueueNewInput(ref StreamFormat format, IntPtr proc, IntPtr user, IntPtr runLoop, IntPtr runLoopMode, uint flags, out IntPtr queue);
  [DllImport(AudioToolbox)]
  static extern int AudioQueueAllocateBuffer(IntPtr queue, uint bytes, out IntPtr buffer);
  [DllImport(AudioToolbox)]
  static extern int AudioQueueEnqueueBuffer(IntPtr queue, IntPtr buffer, uint descs, IntPtr packetDescs);
  [DllImport(AudioToolbox)]
  static extern int AudioQueueStart(IntPtr queue, IntPtr startTime);
  [DllImport(AudioToolbox)]
  static extern int AudioQueueStop(IntPtr queue, [MarshalAs(UnmanagedType.U1)] bool immediate);
  [DllImport(AudioToolbox)]
  static extern int AudioQueueDispose(IntPtr queue, [MarshalAs(UnmanagedType.U1)] bool immediate);
  [DllImport(AudioToolbox)]
  static extern int AudioQueueSetProperty(IntPtr queue, uint id, ref IntPtr data, uint size);
  [DllImport(AudioToolbox)]
  static extern int AudioQueueGetProperty(IntPtr queue, uint id, out uint data, ref uint size);
  [DllImport(AudioToolbox)]
  static extern int AudioQueueAddPropertyListener(IntPtr queue, uint id, IntPtr proc, IntPtr user);

  [DllImport("/usr/lib/libobjc.A.dylib")] static extern IntPtr objc_getClass(string name);
  [DllImport("/usr/lib/libobjc.A.dylib")] static extern IntPtr sel_registerName(string name);
  /// <summary>
  /// This import passes one object argument; it is the shape needed for
  /// authorizationStatusForMediaType:.
  /// </summary>
  [DllImport("/usr/lib/libobjc.A.dylib")] static extern IntPtr objc_msgSend(IntPtr receiver, IntPtr selector, IntPtr arg);
  const string AVFoundation = "/System/Library/Frameworks/AVFoundation.framework/AVFoundation";
}
