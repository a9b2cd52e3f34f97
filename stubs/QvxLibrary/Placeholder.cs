namespace GarvovexView.Qvx.QvxLibrary { public class Placeholder {} }
