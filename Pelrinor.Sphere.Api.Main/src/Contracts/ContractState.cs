namespace Pelrinor.Sphere.Api.Main.Services.Contracts;

/// <summary>
/// Состояние документа договора (StateId) сверх Статус_документа_enum: шаблон договора
/// </summary>
public enum ContractState
{
    Template = 32
}
