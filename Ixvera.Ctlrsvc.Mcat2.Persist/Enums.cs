/*
 * Media kinds and parameter categories; ParamType values after Generic follow on as 1 and 2.
 */
namespace Ixvera.Ctlrsvc.Mcat2
{
  public enum MediaType
  {
    Normal = 0,
    FactoryDefault = 1,
    MediaPack = 2
  }

  public enum ParamType
  {
    Generic = 0,
    Media,
    Adjust
  }
}
