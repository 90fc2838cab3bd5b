// Injetado no app "caixa": avisa o app "pedidos" das impressoras instaladas.
function handleEvents() {
  sendMessage('pedidos', 'caixaPronto', { impressoras: getPrinters(), selecionada: getSelectedPrinter() });
}
