/*
 * Declares the contracts of the NewBL layer. It covers a patient sort rule, a patient BL that
 * raises PatientsChanged when told the data model changed, and patient and object queries that
 * take the data model for each call. The other BL parts get interfaces without members.
 */
using DataModelAbstraction;
using DM;
using System;
using System.Collections.Generic;

namespace NewBL
{
  /// <summary>
  /// AllPatientsProvider orders by Name for Name and by ID for any other value.
  /// </summary>
  public enum PatientSortRule
  {
    Name,
    ID
  }

  public interface INewBL_Patient
  {
    event EventHandler PatientsChanged;
    void DataModelChanged();
  }

  public interface INewBL_PatientQueries
  {
    /// <summary>
    /// The objects grouped by PatientID.
    /// </summary>
    IEnumerable<Patient> GetPatients(IDataModelAbstraction _data);
  }

  public interface INewBL_ObjectQueries
  {
    /// <summary>
    /// The distinct RelativeSource under _root that start with _relative.
    /// </summary>
    IEnumerable<string> GetAllRelativePathsContainingSubPath(string _root, string _relative, IDataModelAbstraction _data);
  }

  public interface INewBL_Plan { }

  public interface INewBL_PlanQueries { }

  public interface INewBL_Series { }

  public interface INewBL_SeriesQueries { }

  public interface INewBL_StructureSet { }

  public interface INewBL_RTImage { }

  public interface INewBL_Dose { }

  public interface INewBL_Node { }

  public interface INewBL_Export { }
}
