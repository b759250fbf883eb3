namespace ObroZa.Shared.Dtos.PageDtos;

/// <summary>
/// What the web UI hands over when it asks the app to show a content.
/// </summary>
public class ShowPageRequest
{
    public RioProductDto Product { get; set; }
    public RioContentDto Content { get; set; }
    public string FilePath { get; set; }
    public ProductRetriveDto ProductRetrive { get; set; }
}

/// <summary>
/// The product's meeting credentials, encrypted.
/// </summary>
public class ProductRetriveDto
{
    public string EncZoomMeetingID { get; set; }
    public string EncZoomMeetingPassword { get; set; }
}

public class ZoomMeetingRequest
{
    public string MeetingNumber { get; set; }
    public string MeetingPassword { get; set; }
    public string MeetingName { get; set; }
    public string MeetingEmail { get; set; }
}
