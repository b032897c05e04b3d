namespace Tao.Tests
{
}
