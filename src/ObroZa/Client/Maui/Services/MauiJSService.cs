/*
 * Gets a player URL by putting the content and product into a show-page request on the injected
 * VoD page model and returning its ShowVoD result. Each call overwrites that model's PageRequest.
 */
namespace ObroZa.Client.Maui.Services;

using Microsoft.Extensions.DependencyInjection;
using ObroZa.Client.Core.Services.Contracts;
using ObroZa.Client.Maui.PageModels;
using ObroZa.Shared.Dtos;
using ObroZa.Shared.Dtos.PageDtos;


public partial class MauiJSService : IPlayerJSService
{

	[AutoInject]
	private PlayVodPageModel vodPageModel;

	public async Task<string> GetUrl(RioContentDto contentDto, RioProductDto productDto)
	{
		ShowPageRequest showPageRequest = new ShowPageRequest();
		showPageRequest.Product = productDto;
		showPageRequest.Content = contentDto;
		this.vodPageModel.PageRequest = showPageRequest;
		return await this.vodPageModel.ShowVoD();
	}
}
