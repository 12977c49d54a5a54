namespace ElvaNix.Launcher {
    /// <summary>
    /// Состояние проверки или загрузки: текст для игрока и доля выполненного от 0 до 1.
    /// </summary>
    internal class UpdateState {
        public readonly string Text;
        public readonly double Fraction;

        public UpdateState(string text, double fraction) {
            Text = text;
            Fraction = fraction;
        }
    }
}
