/*
 * Filters and sorts the patients that an INewBL_PatientQueries returns for one data model. A
 * patient is kept only when every filter word occurs, ignoring case, in its name or its ID. The
 * result is ordered by name or by ID, as the sort rule says.
 */
using DataModelAbstraction;
using DM;
using System;
using System.Collections.Generic;
using System.Linq;

namespace NewBL
{
  public class AllPatientsProvider
  {
    public AllPatientsProvider(
      INewBL_PatientQueries _patient_queries
    , PatientSortRule _sort_rule
    , IQueryable<string> _filter_words)
    {
      mPatientQueries = _patient_queries;
      mSortRule = _sort_rule;
      mFilterWords = _filter_words;
    }

    /// <summary>
    /// The patients with every filter word in their name or ID, ignoring case, in the sort order.
    /// </summary>
    public List<Patient> GetPatients(IDataModelAbstraction _data)
    {
      // The words are copied once per call, so the query is not re-run for each patient. With no
      // words, All is true and every patient passes.
      var words = mFilterWords.ToList();
      var patients = mPatientQueries.GetPatients(_data)
        .Where(patient => words.All(word => Contains(patient.Name, word) || Contains(patient.ID, word)));
      return (mSortRule == PatientSortRule.Name ? patients.OrderBy(patient => patient.Name) : patients.OrderBy(patient => patient.ID)).ToList();
    }

    private static bool Contains(string _text, string _word)
    {
      // A null name or ID counts as no match, so such a patient passes only through the other
      // field.
      return _text != null && _text.Contains(_word, StringComparison.OrdinalIgnoreCase);
    }

    private readonly INewBL_PatientQueries mPatientQueries;
    private readonly PatientSortRule mSortRule;
    private readonly IQueryable<string> mFilterWords;
  }
}
