/*
 * Loads a folder of files into a DataFramework and prints its patients in a console loop, with an
 * optional database folder. The database choice is set before loading starts. A
 * ManualResetEventSlim is set by the PropertyChanged handler once InitializationFinished turns
 * true, and the main thread waits on it. It then prints each patient with each object's modality
 * and source paths. Release is awaited before exit.
 */
using BL;
using BLCommon;
using NewBL;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Example
{
  /// <summary>
  /// Prints the patients of a folder of DICOM files; each Enter prints them again, q ends.
  /// </summary>
  public static class Program
  {
    public static void Main(string[] _args)
    {
      if (_args.Length == 0)
      {
        Console.WriteLine("usage: <folder> [<database folder>]");
        return;
      }

      var framework = new DataFramework(new Setup(), new List<string>());
      if (_args.Length > 1)
      {
        if (!framework.UseDatabase(_args[1]))
        {
          Console.WriteLine("Cannot use the database in " + _args[1]);
          return;
        }
      }
      else
        framework.DoNotUseDatabase();

      var initialized = new ManualResetEventSlim();
      // The handler is attached before the asynchronous load starts, so an InitializationFinished
      // change that arrives quickly is still seen.
      framework.PropertyChanged += (sender, e) =>
      {
        if (e.PropertyName == "InitializationFinished" && framework.InitializationFinished)
          initialized.Set();
      };
      framework.AddDirectoriesToDataModelAsync(new[] { _args[0] });
      initialized.Wait();

      string line;
      do
      {
        foreach (var patient in framework.GetPatientProvider(new string[0].AsQueryable(), PatientSortRule.Name).GetPatients())
        {
          Console.WriteLine(patient.ID + " " + patient.Name);
          foreach (var data in patient.Objects)
            Console.WriteLine("  " + data.Modality + " " + string.Join(", ", data.DataSourceInfoInterface.Sources.Select(source => source.Source)));
        }
      } while ((line = Console.ReadLine()) != null && line != "q");

      framework.Release().Wait();
    }
  }
}
