/*
 * Builds a throwaway catalogue of files for the tests and checks what the library makes of it.
 * Write makes a fresh temp folder holding two patients' DICOM files plus one text file, and
 * WriteDicom assembles each file byte by byte in memory through Element and Text. AssertLoaded
 * checks the resulting data model. LoadAsync and PopulateServerAsync start a framework on such a
 * folder and await Initialized, which must be subscribed before the load begins so the finishing
 * PropertyChanged is not missed. Until polls for effects no event announces, and RecordingAction
 * stands in for the progress display, logging every state and maximum it is given.
 */
using BLCommon;
using DM;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace BL.Tests
{
  /// <summary>
  /// Writes the small DICOM files the tests load, and waits for what the library reports.
  /// </summary>
  internal static class Catalogue
  {
    /// <summary>
    /// Written after the sequence delimiter, so a reader has to get past the undefined-length
    /// sequence to reach it.
    /// </summary>
    public const uint RTPlanLabel = 0x300A0002;
    /// <summary>
    /// Shared limit for Initialized, Until and the tests' own waits on Done.
    /// </summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

    public static string NewFolder()
    {
      // A GUID in the name gives each call its own folder under the temp path, so tests running
      // side by side never share files.
      return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "bl-" + Guid.NewGuid().ToString("N"))).FullName;
    }

    /// <summary>
    /// P1: RT plan, RT structure set (implicit VR); P2: two CT slices in sub/; a file not DICOM.
    /// </summary>
    public static string Write()
    {
      var dir = NewFolder();
      Directory.CreateDirectory(Path.Combine(dir, "sub"));
      // Must be skipped by the loader: AssertLoaded expects no source objects for it.
      File.WriteAllText(Path.Combine(dir, "notes.txt"), "not DICOM");
      WriteDicom(Path.Combine(dir, "plan.dcm"), "1.1", "RTPLAN", "P1", "Zed^Ann");
      // Only the structure set is implicit VR, so both encodings are read in one load.
      WriteDicom(Path.Combine(dir, "rs.dcm"), "1.2", "RTSTRUCT", "P1", "Zed^Ann", true);
      // Both CT slices share patient and series, so the model joins them into one object with two
      // sources.
      WriteDicom(Path.Combine(dir, "sub", "ct1.dcm"), "2.1.1", "CT", "P2", "Doe^John");
      WriteDicom(Path.Combine(dir, "sub", "ct2.dcm"), "2.1.2", "CT", "P2", "Doe^John");
      return dir;
    }

    /// <summary>
    /// Series 2.1, binary Rows, RT Plan Label, and an undefined-length sequence naming another Modality.
    /// </summary>
    public static void WriteDicom(string _path, string _uid, string _modality, string _patient_id, string _patient_name, bool _implicit = false)
    {
      var stream = new MemoryStream();
      var writer = new BinaryWriter(stream);
      // 128-byte zero preamble, then the DICM prefix that marks a DICOM Part 10 file.
      writer.Write(new byte[128]);
      writer.Write(Encoding.ASCII.GetBytes("DICM"));
      // Transfer Syntax UID (implicit or explicit VR little endian); this file meta element is
      // always explicit VR, whatever the data set uses.
      Element(writer, true, 0x00020010, "UI", Text(_implicit ? "1.2.840.10008.1.2" : "1.2.840.10008.1.2.1"));
      var explicit_vr = !_implicit;
      Element(writer, explicit_vr, 0x00080018, "UI", Text(_uid));
      Element(writer, explicit_vr, 0x00080060, "CS", Text(_modality));
      Element(writer, explicit_vr, 0x00100010, "PN", Text(_patient_name));
      Element(writer, explicit_vr, 0x00100020, "LO", Text(_patient_id));
      // Series Instance UID is the same 2.1 in every file; the CT object is expected to report it
      // as its Uid.
      Element(writer, explicit_vr, 0x0020000E, "UI", Text("2.1"));
      // Rows as a little-endian US value of 2, binary data the reader must parse rather than treat
      // as text.
      Element(writer, explicit_vr, 0x00280010, "US", new byte[] { 2, 0 });
      // A null value gives the undefined length 0xFFFFFFFF; the item that follows also has
      // undefined length and is closed by an item delimiter, then the sequence by a sequence
      // delimiter.
      Element(writer, explicit_vr, 0x30060020, "SQ", null);
      // Item and delimiter tags are written as one uint each, which little-endian gives group FFFE
      // then the element, the same byte order Element uses.
      writer.Write(0xE000FFFEu);
      writer.Write(0xFFFFFFFFu);
      // A nested Modality; the loaded object must still report the outer one.
      Element(writer, explicit_vr, 0x00080060, "CS", Text("WRONG"));
      writer.Write(0xE00DFFFEu);
      writer.Write(0u);
      writer.Write(0xE0DDFFFEu);
      writer.Write(0u);
      Element(writer, explicit_vr, RTPlanLabel, "SH", Text("PlanA"));
      File.WriteAllBytes(_path, stream.ToArray());
    }

    public static void AssertLoaded(IDataModel _model, string _dir)
    {
      Assert.Equal("RTPLAN", Assert.Single(_model.GetSourceObjects(Path.Combine(_dir, "plan.dcm"))).Modality);
      var rs = Assert.Single(_model.GetSourceObjects(Path.Combine(_dir, "rs.dcm")));
      Assert.Equal("RTSTRUCT", Assert.IsAssignableFrom<IStructureSet>(rs).Modality);
      var ct = Assert.Single(_model.GetSourceObjects(Path.Combine(_dir, "sub", "ct1.dcm")));
      // ct1 and ct2 resolve to the very same object, which lists both files as sources.
      Assert.Same(ct, Assert.Single(_model.GetSourceObjects(Path.Combine(_dir, "sub", "ct2.dcm"))));
      Assert.Equal(2, ct.DataSourceInfoInterface.Sources.Count);
      // A file that is not DICOM yields null, not an empty collection.
      Assert.Null(_model.GetSourceObjects(Path.Combine(_dir, "notes.txt")));
      // Three objects: plan, structure set and the two-slice CT.
      Assert.Equal(3, _model.GetObjectsWithSources().Count);
    }

    /// <summary>
    /// A client without database, its folder loaded; changes are taken every 50 ms.
    /// </summary>
    public static async Task<(DataFramework, string)> LoadAsync()
    {
      var dir = Write();
      // The short refresh lets watched changes reach the model quickly enough for Until to see
      // them.
      var framework = new DataFramework(new Setup { FolderRefreshTimeout = 50 }, new List<string>());
      framework.DoNotUseDatabase();
      // Subscribed before the load starts, so the finishing notification cannot come first.
      var initialized = Initialized(framework);
      framework.AddDirectoriesToDataModelAsync(new[] { dir });
      await initialized;
      return (framework, dir);
    }

    /// <summary>
    /// A server on _setup's folders, recording in a database in _db_dir.
    /// </summary>
    public static async Task<DataFramework> PopulateServerAsync(Setup _setup, string _db_dir)
    {
      var framework = new DataFramework(_setup, new List<string>());
      // The database folder must be usable, otherwise the test fails here.
      Assert.True(framework.UseDatabase(_db_dir));
      var initialized = Initialized(framework);
      framework.PopulateDataModel();
      await initialized;
      return framework;
    }

    public static IDataCommon ObjectAt(DataFramework _framework, string _path)
    {
      // Matches a full path against every source of every object; SingleOrDefault gives null when
      // none holds it and throws if two do.
      return _framework.DataModel.GetObjectsWithSources().SingleOrDefault(data => data.DataSourceInfoInterface.Sources.Any(source => source.Source == _path));
    }

    /// <summary>
    /// Completes when InitializationFinished turns true; call it before starting the load.
    /// </summary>
    public static Task Initialized(DataFramework _framework)
    {
      // RunContinuationsAsynchronously keeps the awaiting test from running inside the library's
      // PropertyChanged call.
      var finished = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
      _framework.PropertyChanged += (sender, e) =>
      {
        // Checks the value too, since the property may also change to false; TrySetResult ignores
        // any later repeat.
        if (e.PropertyName == "InitializationFinished" && _framework.InitializationFinished)
          finished.TrySetResult(true);
      };
      // WaitAsync throws TimeoutException after 30 s if the flag never turns true.
      return finished.Task.WaitAsync(Timeout);
    }

    /// <summary>
    /// For what no event reports: the watched changes, taken in batches.
    /// </summary>
    public static async Task Until(Func<bool> _condition)
    {
      // The condition is tried before the deadline, so an already-true condition returns at once;
      // otherwise it is polled every 20 ms until the deadline fails the test.
      var deadline = DateTime.UtcNow + Timeout;
      while (!_condition())
      {
        Assert.True(DateTime.UtcNow < deadline, "timed out");
        await Task.Delay(20);
      }
    }

    private static void Element(BinaryWriter _writer, bool _explicit, uint _tag, string _vr, byte[] _value)
    {
      // Tag as group then element, each a little-endian ushort: 0x00080060 writes 08 00 60 00.
      _writer.Write((ushort)(_tag >> 16));
      _writer.Write((ushort)_tag);
      var length = _value == null ? 0xFFFFFFFF : (uint)_value.Length;
      // Implicit VR: tag and a 4-byte length, no VR.
      if (!_explicit)
        _writer.Write(length);
      else
      {
        _writer.Write(Encoding.ASCII.GetBytes(_vr));
        // Explicit SQ takes two reserved zero bytes and a 4-byte length; the other VRs used here
        // take a 2-byte length.
        if (_vr == "SQ")
        {
          _writer.Write((ushort)0);
          _writer.Write(length);
        }
        else
          _writer.Write((ushort)length);
      }
      if (_value != null)
        _writer.Write(_value);
    }

    private static byte[] Text(string _text)
    {
      // Pads to even length with a space, as DICOM values need: "1.1" becomes "1.1 ", four bytes.
      return Encoding.ASCII.GetBytes(_text.Length % 2 == 0 ? _text : _text + " ");
    }
  }

  /// <summary>
  /// Records what the library shows of a task.
  /// </summary>
  internal class RecordingAction : IAction
  {
    /// <summary>
    /// Every TaskInProgress value in the order set; the getter gives the last one, or false when
    /// none.
    /// </summary>
    public List<bool> States { get; } = new List<bool>();
    /// <summary>
    /// Every ProgressMax value in the order set; WatchTests compares the whole sequence.
    /// </summary>
    public List<int> Maxima { get; } = new List<int>();
    /// <summary>
    /// Completed at the first false, that is when the task is reported over.
    /// </summary>
    public TaskCompletionSource<bool> Done { get; } = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

    public bool TaskInProgress
    {
      get
      {
        // Each list is its own lock, so a read never sees a list half updated by a set from
        // another thread.
        lock (States)
          return States.LastOrDefault();
      }
      set
      {
        lock (States)
          States.Add(value);
        if (!value)
          Done.TrySetResult(true);
      }
    }

    public int ProgressMax
    {
      get
      {
        lock (Maxima)
          return Maxima.LastOrDefault();
      }
      set
      {
        lock (Maxima)
          Maxima.Add(value);
      }
    }
  }
}
