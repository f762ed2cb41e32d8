namespace ElvoLor
{
}
