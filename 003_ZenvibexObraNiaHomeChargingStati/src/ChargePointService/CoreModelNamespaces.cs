// Namespaces imported by Ocpp1_5_ChargePointServiceImpl; nothing from them is used there.
namespace Zenvibex.core.Model.ChargePointInterface
{
}
