namespace FentaTec.Game.Player;

public delegate void TitleLookTurn();
