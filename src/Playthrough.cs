/*
 * Holds a playthrough's names and diagnostic flag and displays as Label.
 */
using System.Windows.Controls;

sealed class Playthrough
{
 public string Name,Label,CharacterName,CustomName;
 public bool Diagnostic;
 public override string ToString(){return Label;}
}
