/*
 * Holds a response as text, raw bytes and a ContentType tag.
 */
using System;

namespace Zenvibex.ObraNia.HomeChargingStation.Common.BE
{
  public class ParseResult
  {
    string _responseContent;
    byte[] _responseBytes;
    ContentType _type;

    public string ResponseContent
    {
      get { return _responseContent; }
      set { _responseContent = value; }
    }

    public byte[] ResponseBytes
    {
      get { return _responseBytes; }
      set { _responseBytes = value; }
    }

    public ContentType Type //Enum type element;
    {
      get { return _type; }
      set { _type = value; }
    }

    /// <summary>
    /// A new result is empty text, with no bytes and type HTML, until a caller fills it.
    /// </summary>
    public ParseResult()
    {
      this.ResponseContent = string.Empty;
      this.ResponseBytes = null;
      this.Type = ContentType.HTML;
    }
  }
}
