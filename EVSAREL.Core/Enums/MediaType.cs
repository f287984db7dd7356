/*
 * The three kinds of media an item can be: live, movie or series.
 */
namespace EVSAREL.Core.Enums;

public enum MediaType
{
  Live,
  Movie,
  Series
}
