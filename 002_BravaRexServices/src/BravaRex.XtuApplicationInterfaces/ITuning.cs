namespace BravaRex.XtuApplicationInterfaces
{
}
