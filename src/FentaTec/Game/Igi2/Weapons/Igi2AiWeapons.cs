namespace FentaTec.Game.Igi2.Weapons;
