/*
 * Loads the catalogue into a client without database and checks the patient provider under both
 * sort rules and under word filters. A local function builds a provider for each rule and word set
 * and returns its patients.
 */
using BLCommon;
using DM;
using NewBL;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace BL.Tests
{
  public class PatientTests
  {
    [Fact]
    public async Task GetPatientProvider_filters_and_sorts_the_patients()
    {
      var dir = Catalogue.Write();
      var framework = new DataFramework(new Setup(), new List<string>());
      var changed = 0;
      framework.PatientBL.PatientsChanged += (sender, e) => changed++;
      framework.DoNotUseDatabase();
      // Turning to memory raises PatientsChanged once, before any load.
      Assert.Equal(1, changed);
      var initialized = Catalogue.Initialized(framework);
      framework.AddDirectoriesToDataModelAsync(new[] { dir });
      await initialized;

      List<Patient> Patients(PatientSortRule _rule, params string[] _words)
      {
        return framework.GetPatientProvider(_words.AsQueryable(), _rule).GetPatients();
      }
      // By name Doe^John (P2) comes before Zed^Ann (P1); by ID the order flips.
      Assert.Equal(new[] { "P2", "P1" }, Patients(PatientSortRule.Name).Select(patient => patient.ID));
      Assert.Equal(new[] { "P1", "P2" }, Patients(PatientSortRule.ID).Select(patient => patient.ID));
      // Words match case-insensitively and a patient must match every word: zed and p1 both fit
      // P1, while zed and p2 fit no one.
      var zed = Assert.Single(Patients(PatientSortRule.Name, "zED", "p1"));
      Assert.Equal("Zed^Ann", zed.Name);
      // P1 holds the plan and the structure set.
      Assert.Equal(new[] { "RTPLAN", "RTSTRUCT" }, zed.Objects.Select(data => data.Modality).OrderBy(modality => modality));
      Assert.Empty(Patients(PatientSortRule.Name, "zed", "p2"));
      Assert.Empty(Patients(PatientSortRule.ID, "nobody"));
      await framework.Release();
    }
  }
}
