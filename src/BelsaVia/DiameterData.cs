/*
 * Lists the diameter options, with UNSET first so it is the default value.
 */
namespace BelsaVia
{
  public enum DiameterData

  {
        UNSET,
        D1, 
        D2,  
        D3,   
        D4, 
  }
}
