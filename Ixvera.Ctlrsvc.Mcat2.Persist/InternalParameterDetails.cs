/*
 * Holds internal parameter details keyed by string, plus a product family export key. The copy
 * constructors duplicate the entries, either all of them or only those whose parameter detail has
 * the given scope, and carry the export key across.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Ixvera.IFace.Mcat;

internal struct Defines
{
  public const string ModuleName = "MCAT2";
}

namespace Ixvera.Ctlrsvc.Mcat2
{
  public class InternalParameterDetails : Dictionary<string, InternalParameterDetail>
  {
    public string ProductFamilyExportKey { get; set; }

    public InternalParameterDetails () { }

    // Copy constructor that can filter by scope
    public InternalParameterDetails(InternalParameterDetails orig, ScopeType scope) : base (
      orig.Where (kvp => kvp.Value.ParameterDetail.Scope == scope)
          .ToDictionary (kvp => kvp.Key, kvp => kvp.Value)
    )
    {
      // Only the entries pass through the base constructor, so the export key, which is not an
      // entry, is copied here.
      ProductFamilyExportKey = orig.ProductFamilyExportKey;
    }

    // Copy constructor that doesn't filter by scope
    public InternalParameterDetails(InternalParameterDetails orig) : base(orig)
    {
      ProductFamilyExportKey = orig.ProductFamilyExportKey;
    }
  }
}
