namespace ASCOM.LocalServer
{
}
