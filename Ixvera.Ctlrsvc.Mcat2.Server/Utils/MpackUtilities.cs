/*
 * Validates media pack content against the system's reference parameter details and converts it to
 * internal form. Family details are filtered to known export keys, rekeyed to internal keys, made
 * to fit the reference and completed from it. Print mode parameters are filtered and rekeyed the
 * same way and then checked against those converted family details. Media and adjust parameters
 * are filtered by internal key instead. Missing parameters of the requested scope and type are
 * then added with their default values.
 */
using Ixvera.Ctlrsvc.MCat2.MediaPacks;
using Ixvera.Proglibs.Cryptography.Legacy;
using Ixvera.Proglibs.Dus;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Parameter = Ixvera.IFace.Mcat.Parameter;
using ParameterDetail = Ixvera.IFace.Mcat.ParameterDetail;
using ScopeType = Ixvera.IFace.Mcat.ScopeType;

namespace Ixvera.Ctlrsvc.Mcat2.Utils
{
  static class MpackUtilities
  {
    /// <summary>
    /// The bytes come from Encoding.Default, so a non-ASCII name can hash differently between
    /// runtimes. Each hash byte becomes two uppercase hex digits.
    /// </summary>
    internal static string ToHex(this string name)
    {
      var MD5hash = new MD5Digest();
      var bytesFromString = Encoding.Default.GetBytes(name);
      var hashedBytes = MD5hash.ComputeHash(bytesFromString);

      var hexName = new StringBuilder();
      foreach (var hashedByte in hashedBytes)
        hexName.Append(hashedByte.ToString("X2"));

      return hexName.ToString();
    }

    /// <summary>
    /// Mutates mediaFamily.Parameterdetails in place. Unknown details must be removed before
    /// rekeying so that Find always finds a match. Rekeying must come before the compliance step,
    /// because that step looks reference entries up by internal key.
    /// </summary>
    internal static void ValidateAndConvertMediapackFamily(MediaFamily mediaFamily, InternalParameterDetails referenceDetails)
    {
      // First remove unknown parameter details
      mediaFamily.Parameterdetails.RemoveAll(pd => !referenceDetails.Values.ToList().Exists(spd => spd.ExportKey == pd.Key));

      // The remaining parameter details must be converted from the export keys to the internal keys
      mediaFamily.Parameterdetails.ForEach(pardetail => { pardetail.Key = referenceDetails.Values.ToList().Find(ipd => ipd.ExportKey == pardetail.Key).ParameterDetail.Key; });

      MakeParameterDetailsCompliant(mediaFamily.Parameterdetails, referenceDetails);

      // Every reference detail whose key is still absent is appended as a copy, whatever its
      // scope.
      CompleteWithSystemPrintModeParameterDetails(mediaFamily.Parameterdetails, referenceDetails);
    }

    /// <summary>
    /// Works on new Parameter objects built from the input, so removals and key rewrites do not
    /// touch the caller's list. familyDetails must already carry internal keys, as
    /// ValidateAndConvertMediapackFamily leaves them, because parameters are matched to them after
    /// rekeying.
    /// </summary>
    internal static List<Parameter> ValidateAndConvertMediapackPrintmode(IEnumerable<Parameter> printModeParams, List<ParameterDetail> familyDetails, InternalParameterDetails referenceDetails)
    {
      var mpackPrintmodeParams = printModeParams.Select(pmp => new Parameter(pmp)).ToList();
      // First remove unknown parameters
      mpackPrintmodeParams.RemoveAll(p => !referenceDetails.Values.ToList().Exists(spd => spd.ExportKey == p.Key));

      // The remaining parameters must be converted from the export keys to the internal keys
      mpackPrintmodeParams.ForEach(parameter => { parameter.Key = referenceDetails.Values.ToList().Find(ipd => ipd.ExportKey == parameter.Key).ParameterDetail.Key; });

      MakeParametersCompliant(mpackPrintmodeParams, familyDetails);

      // Only print-mode-scoped details whose reference entry is of Adjust type are filled in for
      // missing keys.
      CompleteWithSystemParameters(mpackPrintmodeParams, familyDetails, referenceDetails, ScopeType.PrintMode, ParamType.Adjust);

      return mpackPrintmodeParams;
    }

    /// <summary>
    /// Keys here are matched as internal keys, so nothing is rekeyed. Both lists are changed in
    /// place, but only mediaParams is returned, so the adjust results reach the caller only through
    /// its own reference.
    /// </summary>
    internal static List<Parameter> ValidateAndConvertMediapackMedia(List<Parameter> mediaParams, List<Parameter> adjustParams, List<ParameterDetail> familyDetails,
      InternalParameterDetails referenceDetails)
    {
      // Only system media type parameters are relevant
      var rd = referenceDetails.Values.ToList();
      mediaParams.RemoveAll(p => !rd.Exists(spd => spd.ParameterDetail.Key == p.Key));
      MakeParametersCompliant(mediaParams, familyDetails);
      CompleteWithSystemParameters(mediaParams, familyDetails, referenceDetails, ScopeType.Media, ParamType.Media);

      // Only system media type parameters are relevant
      adjustParams.RemoveAll(p => !rd.Exists(spd => spd.ParameterDetail.Key == p.Key));
      MakeParametersCompliant(adjustParams, familyDetails);
      CompleteWithSystemParameters(adjustParams, familyDetails, referenceDetails, ScopeType.Media, ParamType.Adjust);

      return mediaParams;
    }

    private static void MakeParameterDetailsCompliant(List<ParameterDetail> mpackParameterDetails, InternalParameterDetails referenceInternalParameterDetails)
    {
      mpackParameterDetails.ForEach(pd =>
      {
        var referenceDetail = referenceInternalParameterDetails[pd.Key].ParameterDetail;
        Dus.Trace3($"Key: {pd.Key} Internal key: {referenceDetail.Key}, Type: {pd.ParameterType.ToString()}, Defaultvalue: {pd.Defaultvalue}, New key: {referenceDetail.Key}");
        MakeParameterDetailCompliant(pd, referenceDetail);
      });
    }

    /// <summary>
    /// The filter is checked by internal key against the details already present. Each absent
    /// reference detail is added through the ParameterDetail copy constructor.
    /// </summary>
    private static void CompleteWithSystemPrintModeParameterDetails(List<ParameterDetail> parameterDetails, InternalParameterDetails internalParameterDetails)
    {
      parameterDetails.AddRange(
        internalParameterDetails
          .Where(theParameterDetail => !parameterDetails.Exists(pd => pd.Key == theParameterDetail.Value.ParameterDetail.Key))
          .Select(theParameterDetail => new ParameterDetail(theParameterDetail.Value.ParameterDetail))
          .ToList()
      );
    }

    /// <summary>
    /// Each parameter's key must have a detail in mpackParameterDetails. Any value that cannot be
    /// made compliant aborts the call with an exception naming the key and value.
    /// </summary>
    private static void MakeParametersCompliant(List<Parameter> mpackParameters, List<ParameterDetail> mpackParameterDetails)
    {
      mpackParameters.ForEach(p =>
      {
        if (!MakeParameterCompliant(p, mpackParameterDetails.Find(pd => pd.Key == p.Key)))
          throw new Exception("Invalid parameter: " + p.Key + ", " + p.Value);
      });
    }

    private static bool MakeParameterCompliant(Parameter parameter, ParameterDetail detail)
    {
      switch (detail.ParameterType)
      {
        case Ixvera.IFace.Mcat.ParameterType.Boolean:
          // The comparison ignores case, so "TRUE" passes, but the value itself is left as given.
          return parameter.Value.ToLower() == "true" || parameter.Value.ToLower() == "false";

        case Ixvera.IFace.Mcat.ParameterType.Enum:

          // A detail without enum values accepts any value. Otherwise an unknown value becomes the
          // default if that is allowed, or else the first allowed value. For example, values [Low,
          // High] with default Mid turn a value of Max into Low.
          if (detail.HasEnumValues && !detail.EnumValues.Contains(parameter.Value))
          {
            if (detail.EnumValues.Contains(detail.Defaultvalue))
            {
              parameter.Value = detail.Defaultvalue;
            }
            else if (detail.EnumValues.Count > 0)
            {
              parameter.Value = detail.EnumValues[0];
            }
            else
            {
              Dus.Trace1($"ParameterDetail {detail.Key} does not contain any enum values");
              return false;
            }
          }
          return true;

        case Ixvera.IFace.Mcat.ParameterType.Integer:

          // Out-of-range values are clamped, so range 0..100 turns "150" into "100". int.Parse
          // throws on a non-numeric value. Without a range, any integer is kept.
          if (detail.HasRange)
          {
            if (int.Parse(parameter.Value) < detail.Range.Min)
              parameter.Value = detail.Range.Min.ToString();
            else if (int.Parse(parameter.Value) > detail.Range.Max)
              parameter.Value = detail.Range.Max.ToString();
          }
          return true;

        case Ixvera.IFace.Mcat.ParameterType.String:
          // assume anything is valid...
          return true;

        default:
          throw new Exception("Invalid parameter type:" + detail.ParameterType);
      }
    }

    /// <summary>
    /// Only the type and, when given, the unit must match. The unit check must precede
    /// FillInSystemFields, which overwrites Unit. Visibility is only ever narrowed, so the
    /// reference can hide a detail but never show one the pack hid.
    /// </summary>
    private static void MakeParameterDetailCompliant(ParameterDetail parameterDetail, ParameterDetail referenceDetail)
    {
      // only the type, hasUnit isUnitEqual field is mandatory
      if (parameterDetail.ParameterType != referenceDetail.ParameterType)
        throw new Exception("Invalid parameter detail type: " + parameterDetail.Key);

      if (parameterDetail.HasUnit && parameterDetail.Unit != referenceDetail.Unit)
        throw new Exception("Invalid parameter detail unit: " + parameterDetail.Key);

      FillInSystemFields(parameterDetail, referenceDetail);

      // visible is determined by remote factory
      if (!referenceDetail.Visible)
        parameterDetail.Visible = false;

      // clean up the stuff for what we don't have values
      if (parameterDetail.ParameterType != Ixvera.IFace.Mcat.ParameterType.Enum)
        parameterDetail.EnumValues = null;
      if (parameterDetail.ParameterType != Ixvera.IFace.Mcat.ParameterType.Integer)
        parameterDetail.Range = null;

      switch (parameterDetail.ParameterType)
      {
        case Ixvera.IFace.Mcat.ParameterType.Enum:

          // The pack's enum values are intersected with the reference ones. If none survive, the
          // reference default becomes the only value. For example, pack [A, Z] against reference
          // [A, B] keeps [A].
          if (!parameterDetail.HasEnumValues)
            throw new Exception("Invalid parameter detail enum: " + parameterDetail.Key);

          // only enum values supported by the remote factory are valid
          parameterDetail.EnumValues.RemoveAll(ev => !referenceDetail.EnumValues.Contains(ev));

          // if no enum values left, add the default
          if (parameterDetail.EnumValues.Count == 0)
            parameterDetail.EnumValues.Add(referenceDetail.Defaultvalue);
          break;
        case Ixvera.IFace.Mcat.ParameterType.Integer:

          // Ranges are only narrowed to the reference, never widened, and the step size always
          // comes from the reference. The default is then clamped, so pack -10..500 with reference
          // 0..255 and default "300" gives 0..255 and "255".
          if (!referenceDetail.HasRange || !parameterDetail.HasRange)
            break;

          if (parameterDetail.Range.Min < referenceDetail.Range.Min)
          {
            Dus.Trace3($"Min: {parameterDetail.Range.Min} clipped to {referenceDetail.Range.Min}");
            parameterDetail.Range.Min = referenceDetail.Range.Min;
          }
          if (parameterDetail.Range.Max > referenceDetail.Range.Max)
          {
            Dus.Trace3($"Max: {parameterDetail.Range.Max} clipped to {referenceDetail.Range.Max}");
            parameterDetail.Range.Max = referenceDetail.Range.Max;
          }
          // from the factory
          parameterDetail.Range.StepSize = referenceDetail.Range.StepSize;

          // if there is a range defined, the default value must lie in that range
          if (int.Parse(parameterDetail.Defaultvalue) > parameterDetail.Range.Max)
            parameterDetail.Defaultvalue = parameterDetail.Range.Max.ToString();

          if (int.Parse(parameterDetail.Defaultvalue) < parameterDetail.Range.Min)
            parameterDetail.Defaultvalue = parameterDetail.Range.Min.ToString();

          break;
        case Ixvera.IFace.Mcat.ParameterType.String:
        case Ixvera.IFace.Mcat.ParameterType.Boolean:
          // no work needed
          break;

        default:
          throw new Exception("Invalid parameter type:" + parameterDetail.ParameterType);
      }
    }

    /// <summary>
    /// These six fields always take the reference's values, whatever the pack supplied.
    /// </summary>
    private static void FillInSystemFields(ParameterDetail parameterDetail, ParameterDetail referenceDetail)
    {
      parameterDetail.Critical = referenceDetail.Critical;
      parameterDetail.Editable = referenceDetail.Editable;
      parameterDetail.Licensed = referenceDetail.Licensed;
      parameterDetail.Group = referenceDetail.Group;
      parameterDetail.Scope = referenceDetail.Scope;
      parameterDetail.Unit = referenceDetail.Unit;
    }

    /// <summary>
    /// Adds a parameter for each detail of the given scope whose key has a reference entry of the
    /// given ParamType and is not yet present. The value is the detail's default, and critical
    /// details yield parameters with IsDefined false.
    /// </summary>
    private static void CompleteWithSystemParameters(List<Parameter> parameters, List<ParameterDetail> parameterDetails, InternalParameterDetails referenceDetails, ScopeType scope, ParamType type )
    {
      var missingParameters = parameterDetails
        .Where(parameterDetail => parameterDetail.Scope == scope
                                  && referenceDetails.ToList().Exists(rd => rd.Key == parameterDetail.Key && rd.Value.ParamType == type)
                                  && !parameters.Exists(p => p.Key == parameterDetail.Key))
        .Select(parameterDetail =>
          new Parameter
          {
            Key = parameterDetail.Key,
            Value = parameterDetail.Defaultvalue,
            IsDefined = !parameterDetail.Critical
          });
      parameters.AddRange(missingParameters);
    }
  }
}
