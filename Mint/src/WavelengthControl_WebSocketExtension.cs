namespace Mint
{
}
