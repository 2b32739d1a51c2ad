/*
 * Exposes contract operations over HTTP by passing each request to ContractService and handing the
 * returned task to the GetResultAsync extension, which builds the action's result. The controller
 * keeps no state beyond the injected service, so each action is a one-line delegation.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Pelrinor.Sphere.Api.Data.Extensions;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Main.Services.Contract;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Pelrinor.Sphere.Api.Main.Controllers.v2;

/// <summary>
/// Authorize covers every action. With this route template, the paths become api/Contract/v2/ plus
/// each action's route, e.g. api/Contract/v2/GetAllContracts.
/// </summary>
[Authorize]
[ApiController]
[Route("api/[controller]/v2")]
public class ContractController : ControllerBase
{
    private readonly ContractService _contractService;

    public ContractController(ContractService contractService)
    {
        _contractService = contractService;
    }

    [HttpGet]
    [Route("GetAllContracts")]
    public async Task<ActionResult<IEnumerable<ContractExt>>> GetAllContracts()
        => await this.GetResultAsync(_contractService.GetAllContracts());

    /// <summary>
    /// Both lazy actions read LazyLoadArgs from the request body and pass it unchanged to the
    /// service, so the same args can be posted to either.
    /// </summary>
    [HttpPost]
    [Route("GetAllContractsLazy")]
    public async Task<ActionResult<IEnumerable<ContractExt>>> GetAllContractsLazy([FromBody] LazyLoadArgs args)
        => await this.GetResultAsync(_contractService.GetAllContractsLazy(args));

    [HttpPost]
    [Route("GetAllContractsLazyCount")]
    public async Task<ActionResult<int?>> GetAllContractsLazyCount([FromBody] LazyLoadArgs args)
        => await this.GetResultAsync(_contractService.GetAllContractsLazyCount(args));

    [HttpPut]
    [Route("AddContract")]
    public async Task<ActionResult<ContractExt>> AddContract([FromBody] ContractExt contract)
        => await this.GetResultAsync(_contractService.AddContract(contract));

    [HttpPut]
    [Route("UpdateContractExt")]
    public async Task<ActionResult<ContractExt>> UpdateContractExt([FromBody] ContractExt contractExt)
        => await this.GetResultAsync(_contractService.UpdateContractExt(contractExt));

    /// <summary>
    /// The id comes from the query string, e.g. DELETE api/Contract/v2/RemoveContract?id=5.
    /// </summary>
    [HttpDelete]
    [Route("RemoveContract")]
    public async Task<ActionResult<bool>> RemoveContract([FromQuery] int id)
        => await this.GetResultAsync(_contractService.RemoveContract(id));

    [HttpDelete]
    [Route("RemoveContractStep")]
    public async Task<ActionResult<bool>> RemoveContractStep([FromQuery] int id)
        => await this.GetResultAsync(_contractService.RemoveContractStep(id));
}
